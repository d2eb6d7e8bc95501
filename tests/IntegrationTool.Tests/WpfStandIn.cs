using System;
using System.IO;
using System.Reflection;

namespace IntegrationTool.Tests
{
    /// <summary>
    /// Mono has no WPF: hands the runtime the PresentationFramework stand-in built beside the tests,
    /// so that IntegrationTool.App's type can be loaded.
    /// </summary>
    internal static class WpfStandIn
    {
        private static bool _isRegistered;

        internal static void Register()
        {
            if (_isRegistered)
            {
                return;
            }

            _isRegistered = true;
            AppDomain.CurrentDomain.AssemblyResolve += (sender, e) => e.Name.StartsWith("PresentationFramework,")
                ? Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PresentationFramework.dll"))
                : null;
        }
    }
}
