namespace Draberia.Enums
{
    /// <summary>
    /// The pages the main window can show.
    /// </summary>
    public enum PageType
    {
        FirstRun,
        Login,
        SelectClient,
        Clients,
        Deploy
    }
}
