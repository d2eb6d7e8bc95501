namespace Draberia.Interfaces
{
    interface IDialogService
    {
        /// <summary>
        /// Returns the chosen file, or null when cancelled.
        /// </summary>
        string BrowseFile(string filter, string title, string directory);

        string SaveFile(string filter, string title, string directory, string fileName);

        void OpenReportsWindow();
    }
}
