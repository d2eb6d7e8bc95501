namespace Draberia.Enums
{
    /// <summary>
    /// Syslog transport; the names are saved in the settings file.
    /// </summary>
    public enum Protocol
    {
        TCP,
        UDP
    }
}
