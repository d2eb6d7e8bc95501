/*
 * Runs a two-step update. CheckForUpdates posts this build's version and a per-installation token,
 * and keeps the returned manifest only when it offers a higher major.minor.patch. UpdateAndRestart
 * later downloads, verifies and launches the installer from that kept manifest, so it relies on an
 * earlier successful check in the same instance. Both methods catch and log every exception, so a
 * failure shows only as a null version or as the application staying open.
 */
using Draberia.Data;
using Draberia.Interfaces;
using Newtonsoft.Json;
using Serilog;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows;

namespace Draberia.Services
{
    /// <summary>
    /// Asks the update server for a newer package, and downloads, checks and starts its installer.
    /// </summary>
    internal class UpdateService : IUpdateService
    {
        private const string ProductName = "ValleNex";
        private readonly ILogger _log;
        private readonly string _server;
        private readonly Version _version = Assembly.GetExecutingAssembly().GetName().Version;
        private Manifest _manifest;

        internal UpdateService(ILogger log, string server)
        {
            _log = log.ForContext<UpdateService>();
            _server = server;
        }

        public string[] ValidChannels { get; } = { "stable", "beta" };

        public string Channel { get; set; } = "stable";

        public bool IsStaging { get; set; }

        private string Semver => $"{_version.Major}.{_version.Minor}.{_version.Build}";

        /// <summary>
        /// Kept beside the settings file and created on the first check.
        /// </summary>
        private static string InstallationTokenFile => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "installation.token");

        public async Task<string> CheckForUpdates()
        {
            try
            {
                var request = new UpdateRequest
                {
                    product = ProductName,
                    build = _version.ToString(),
                    semver = Semver,
                    os_version = Environment.OSVersion.ToString(),
                    installation_token = GetInstallationToken(),
                    installed_packages = new[] { new InstalledPackage { name = ProductName, semver = Semver, channel = Channel } }
                };
                // IsStaging only switches the path segment; Channel goes in the body as the
                // installed package's channel.
                string url = $"https://{_server}/{(IsStaging ? "staging" : "production")}/update";
                _log.Information($"POST: {url}");

                using (var httpClient = new HttpClient())
                using (var response = await httpClient.PostAsync(url, new StringContent(JsonConvert.SerializeObject(request), Encoding.UTF8, "application/json")))
                {
                    response.EnsureSuccessStatusCode();
                    var updateResponse = JsonConvert.DeserializeObject<UpdateResponse>(await response.Content.ReadAsStringAsync());
                    string semver = updateResponse?.Manifest?.Semver;
                    // Versions are compared numerically, so 1.10.0 is newer than 1.9.0, and a
                    // pre-release suffix is dropped, so 1.10.0-beta counts as 1.10.0.
                    if (semver != null && ParseSemver(semver) > ParseSemver(Semver))
                    {
                        // Only a newer manifest is kept; an older or equal answer leaves any
                        // earlier one in place.
                        _manifest = updateResponse.Manifest;
                        return semver;
                    }
                }
            }
            catch (Exception ex)
            {
                _log.Error(ex, "Could not check for updates.");
            }

            return null;
        }

        /// <summary>
        /// Downloads every file of the package found by the last check, checks its size and SHA-256,
        /// starts the installer and shuts the application down.
        /// </summary>
        public void UpdateAndRestart()
        {
            try
            {
                // Prefers the package for the current channel and falls back to the manifest's
                // first package.
                Package package = _manifest.Packages.FirstOrDefault(x => x.Channel == Channel) ?? _manifest.Packages.First();
                string folder = Path.Combine(Path.GetTempPath(), ProductName + "_" + package.Semver);
                Directory.CreateDirectory(folder);
                string installer = null;

                using (var httpClient = new HttpClient())
                using (var sha256 = SHA256.Create())
                {
                    foreach (var file in package.Files)
                    {
                        // Each download blocks. Each file's key is its expected SHA-256 in hex,
                        // and a file whose byte count or hash differs is rejected before it is
                        // written.
                        byte[] content = httpClient.GetByteArrayAsync(file.Value.Url).Result;
                        string hash = BitConverter.ToString(sha256.ComputeHash(content)).Replace("-", string.Empty);
                        if ((ulong)content.LongLength != file.Value.FileSize || !hash.Equals(file.Key, StringComparison.OrdinalIgnoreCase))
                        {
                            throw new InvalidDataException("Downloaded file does not match the manifest: " + file.Value.OriginalFilename);
                        }

                        // Only the file-name part of the manifest's name is kept, so each file
                        // lands inside the temporary folder.
                        string path = Path.Combine(folder, Path.GetFileName(file.Value.OriginalFilename));
                        File.WriteAllBytes(path, content);
                        // The first file written is the one started as the installer.
                        installer = installer ?? path;
                    }
                }

                Process.Start(new ProcessStartInfo(installer) { UseShellExecute = true });
                // Shutdown follows only a successful start; if starting the installer throws, the
                // catch logs it and the application keeps running.
                Application.Current.Shutdown();
            }
            catch (Exception ex)
            {
                _log.Error(ex, "Could not apply the update.");
            }
        }

        private static string GetInstallationToken()
        {
            if (!File.Exists(InstallationTokenFile))
            {
                // Generated once and then reused, so every check from this folder sends the same
                // token.
                File.WriteAllText(InstallationTokenFile, Guid.NewGuid().ToString());
            }

            return File.ReadAllText(InstallationTokenFile).Trim();
        }

        /// <summary>
        /// Reads major.minor.patch, leaving out any pre-release or build suffix.
        /// </summary>
        private static Version ParseSemver(string semver) => new Version(semver.Split('-', '+')[0]);
    }
}
