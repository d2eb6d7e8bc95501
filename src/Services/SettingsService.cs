/*
 * Loads the settings file once, in the constructor, into a single SettingsData instance shared by
 * the rest of the program, and writes that instance back on Save. On the way to and from disk each
 * value passes through an encrypted shape. Secrets are copied to plain text only to be protected
 * with DPAPI for the current user plus a fixed entropy, and the server is stored as its index in
 * Servers. Reset clears the shared instance in place and deletes the file.
 */
using Draberia.Data;
using Draberia.Extensions;
using Draberia.Interfaces;
using Newtonsoft.Json;
using Serilog;
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Security;
using System.Security.Cryptography;
using System.Text;

namespace Draberia.Services
{
    /// <summary>
    /// Keeps the settings in one JSON file beside the executable. The password and every secret of
    /// a client are stored encrypted with DPAPI for the current user.
    /// </summary>
    internal class SettingsService : ISettingsService
    {
        /// <summary>
        /// Decrypting needs the same bytes, so changing this text leaves every stored secret
        /// unreadable.
        /// </summary>
        private static readonly byte[] _entropy = Encoding.UTF8.GetBytes("Draberia.IntegrationTool.Settings");
        private readonly ILogger _log;

        internal SettingsService(ILogger log)
        {
            _log = log.ForContext<SettingsService>();
            // A missing or unreadable file leaves the defaults: no password, no last client and an
            // empty client list.
            Load();
        }

        internal static string SettingsFile => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "settings.json");

        public SettingsData Settings { get; } = new SettingsData { Clients = new ObservableCollection<ClientData>() };

        public Collection<string> Servers { get; } = new Collection<string>
        {
            "api.us-1.edr.example",
            "api.us-2.edr.example",
            "api.eu-1.edr.example",
            "api.gov-1.edr.example"
        };

        /// <summary>
        /// The client whose name equals LastClientName exactly; null when none does.
        /// </summary>
        public ClientData GetCurrentClient => Settings.Clients.FirstOrDefault(x => x.ClientName == Settings.LastClientName);

        /// <summary>
        /// Every client is converted, so each secret is encrypted again on every save.
        /// </summary>
        public void Save()
        {
            var data = new SettingsDataEncrypted
            {
                Password = Encrypt(Settings.Password),
                LastClientName = Settings.LastClientName,
                Clients = Settings.Clients.Select(ToEncrypted).ToList()
            };
            // Overwrites the whole file; exceptions from writing reach the caller, unlike Load,
            // which only logs them.
            File.WriteAllText(SettingsFile, JsonConvert.SerializeObject(data, Formatting.Indented));
        }

        /// <summary>
        /// Empties the settings in place, so holders of the client list see it emptied too.
        /// </summary>
        public void Reset()
        {
            Settings.Password = null;
            Settings.LastClientName = null;
            Settings.Clients.Clear();
            // File.Delete does nothing when the file is missing, so Reset also works before the
            // first save.
            File.Delete(SettingsFile);
        }

        private void Load()
        {
            if (!File.Exists(SettingsFile))
            {
                return;
            }

            try
            {
                // A failure part way through is only logged and leaves the clients added so far in
                // the list.
                var data = JsonConvert.DeserializeObject<SettingsDataEncrypted>(File.ReadAllText(SettingsFile));
                Settings.Password = Decrypt(data.Password);
                Settings.LastClientName = data.LastClientName;
                foreach (var client in data.Clients)
                {
                    Settings.Clients.Add(FromEncrypted(client));
                }
            }
            catch (Exception ex)
            {
                _log.Error(ex, "Could not read the settings file: " + SettingsFile);
            }
        }

        /// <summary>
        /// A null secret is stored as null; Decrypt maps both null and an empty string back to
        /// null.
        /// </summary>
        private static string Encrypt(SecureString value) =>
            value == null ? null : value.ToUnsecureString().Encrypt(_entropy, DataProtectionScope.CurrentUser);

        private static SecureString Decrypt(string value) =>
            string.IsNullOrEmpty(value) ? null : value.Decrypt(_entropy, DataProtectionScope.CurrentUser).ToSecureString();

        /// <summary>
        /// A server that is not in Servers is stored as index -1, which FromEncrypted reads back as
        /// a null server. The order of Servers is therefore part of the file format.
        /// </summary>
        private ClientDataEncrypted ToEncrypted(ClientData client) => new ClientDataEncrypted
        {
            ClientName = client.ClientName,
            ClientId = client.ClientId,
            Secret = Encrypt(client.Secret),
            ServerIndex = Servers.IndexOf(client.Server),
            ScanType = client.ScanType,
            ScanRemove = client.ScanRemove,
            ScanNoReboot = client.ScanNoReboot,
            ScanArk = client.ScanArk,
            ScanNoArchive = client.ScanNoArchive,
            ScanIgnorePu = client.ScanIgnorePu,
            ScanLowImpact = client.ScanLowImpact,
            ScanUseExpert = client.ScanUseExpert,
            ScanForceCancel = client.ScanForceCancel,
            ExclusionsFile = client.ExclusionsFile,
            CustomDbFile = client.CustomDbFile,
            QueryLimit = client.QueryLimit,
            LicenseKey = Encrypt(client.LicenseKey),
            ExtendRebootTime = client.ExtendRebootTime,
            RemoveMbbrFiles = client.RemoveMbbrFiles,
            UseSignedScript = client.UseSignedScript,
            ProxyServer = client.ProxyServer,
            ProxyPort = client.ProxyPort,
            ProxyUsername = client.ProxyUsername,
            ProxyPassword = Encrypt(client.ProxyPassword),
            SyslogServer = client.SyslogServer,
            SyslogPort = client.SyslogPort,
            SyslogProtocol = client.SyslogProtocol,
            EmailServer = client.EmailServer,
            EmailPort = client.EmailPort,
            EmailUsername = client.EmailUsername,
            EmailPassword = Encrypt(client.EmailPassword),
            EmailSsl = client.EmailSsl,
            EmailTo = client.EmailTo
        };

        /// <summary>
        /// Fills in values absent from the file: a missing server index means the first server, and
        /// a missing query limit means 100.
        /// </summary>
        private ClientData FromEncrypted(ClientDataEncrypted client) => new ClientData
        {
            ClientName = client.ClientName,
            ClientId = client.ClientId,
            Secret = Decrypt(client.Secret),
            Server = Servers.ElementAtOrDefault(client.ServerIndex ?? 0),
            ScanType = client.ScanType,
            ScanRemove = client.ScanRemove,
            ScanNoReboot = client.ScanNoReboot,
            ScanArk = client.ScanArk,
            ScanNoArchive = client.ScanNoArchive,
            ScanIgnorePu = client.ScanIgnorePu,
            ScanLowImpact = client.ScanLowImpact,
            ScanUseExpert = client.ScanUseExpert,
            ScanForceCancel = client.ScanForceCancel,
            ExclusionsFile = client.ExclusionsFile,
            CustomDbFile = client.CustomDbFile,
            QueryLimit = client.QueryLimit ?? 100,
            LicenseKey = Decrypt(client.LicenseKey),
            ExtendRebootTime = client.ExtendRebootTime,
            RemoveMbbrFiles = client.RemoveMbbrFiles,
            UseSignedScript = client.UseSignedScript,
            ProxyServer = client.ProxyServer,
            ProxyPort = client.ProxyPort,
            ProxyUsername = client.ProxyUsername,
            ProxyPassword = Decrypt(client.ProxyPassword),
            SyslogServer = client.SyslogServer,
            SyslogPort = client.SyslogPort,
            SyslogProtocol = client.SyslogProtocol,
            EmailServer = client.EmailServer,
            EmailPort = client.EmailPort,
            EmailUsername = client.EmailUsername,
            EmailPassword = Decrypt(client.EmailPassword),
            EmailSsl = client.EmailSsl,
            EmailTo = client.EmailTo
        };
    }
}
