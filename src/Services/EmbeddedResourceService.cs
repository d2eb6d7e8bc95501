/*
 * Reads text resources embedded in the executing assembly. Resource names can be listed by suffix,
 * and a resource's content is read line by line. The reader can optionally stop at a
 * signature-block marker, leaving the marker and everything after it out. Read failures are logged
 * and return null.
 */
using Serilog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace Draberia.Services
{
    internal class EmbeddedResourceService
    {
        private readonly ILogger _log;

        internal EmbeddedResourceService(ILogger log)
        {
            _log = log.ForContext<EmbeddedResourceService>();
        }

        internal IEnumerable<string> GetResourceNamesByExtension(string extension)
        {
            // The suffix match is case-sensitive, and the result is evaluated lazily each time it
            // is enumerated.
            return Assembly.GetExecutingAssembly().GetManifestResourceNames().Where(str => str.EndsWith(extension));
        }


        internal string GetResourceContent(string resourceName, bool getSignedScript)
        {
            if (string.IsNullOrWhiteSpace(resourceName))
            {
                return null;
            }

            try
            {
                // An unknown name gives a null stream, which makes StreamReader throw; the catch
                // then returns null.
                using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
                using (StreamReader reader = new StreamReader(stream))
                {
                    StringBuilder sb = new StringBuilder();

                    while (!reader.EndOfStream)
                    {
                        string line = reader.ReadLine();

                        // When unsigned text is requested, reading stops at the first line
                        // containing the marker.
                        if (!getSignedScript && line.Contains("# SIG # Begin signature block"))
                        {
                            break;
                        }

                        // AppendLine ends every line, including the last, with
                        // Environment.NewLine.
                        sb.AppendLine(line);
                    }

                    return sb.ToString();
                }
            }
            catch (Exception ex)
            {
                _log.Error(ex, "Could not read resource content.");
                return null;
            }
        }
    }
}
