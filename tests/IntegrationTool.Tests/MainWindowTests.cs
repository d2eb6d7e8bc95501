/*
 * Drives the main window view model only through published events and commands, then checks what
 * it exposes: which page view model is current, which header buttons show, whether a modal is
 * open, and the update and configuration banners. The second test reads the settings file back
 * with a new SettingsService to prove that leaving the deploy page writes its scan options to
 * disk.
 */
using System.IO;
using System.Linq;
using Draberia.Enums;
using Draberia.Events;
using Draberia.Extensions;
using Draberia.Services;
using Draberia.ViewModels;
using Xunit;

namespace IntegrationTool.Tests
{
    public class MainWindowTests
    {
        [Fact]
        public void PagesModalsAndHeaderMessagesFollowTheEvents()
        {
            var harness = new Harness();
            var mainWindow = harness.CreateMainWindow();
            var client = harness.AddClient();

            harness.EventAggregator.Publish(new PageChangedEvent(PageType.FirstRun));
            Assert.IsType<FirstRunPageViewModel>(mainWindow.CurrentView);
            harness.EventAggregator.Publish(new PageChangedEvent(PageType.Clients));
            Assert.IsType<ClientsPageViewModel>(mainWindow.CurrentView);
            // Logout shows on the clients page, and the check further down shows it hidden on the
            // deploy page.
            Assert.True(mainWindow.IsLogoutVisible);

            var error = new ModalErrorViewModel(harness.EventAggregator, "Error", "Message");
            harness.EventAggregator.Publish(new ModalOpenEvent(error));
            Assert.True(mainWindow.IsModalDisplayed);
            Assert.Same(error, mainWindow.Modal);
            // The modal is closed only through its OK command, so that command alone must reset
            // both IsModalDisplayed and Modal.
            error.OkCommand.Execute(null);
            Assert.False(mainWindow.IsModalDisplayed);
            Assert.Null(mainWindow.Modal);

            // The update notice and the missing license key show on the deploy page only.
            harness.EventAggregator.Publish(new NewVersionEvent("9.9.9"));
            Assert.Null(mainWindow.UpdateMessage);
            Assert.Null(mainWindow.ConfigurationMessage);
            harness.EventAggregator.Publish(new PageChangedEvent(PageType.Deploy));
            Assert.IsType<DeployPageViewModel>(mainWindow.CurrentView);
            Assert.Equal("New version available", mainWindow.UpdateMessage);
            Assert.Equal("License Key must be set in Settings page", mainWindow.ConfigurationMessage);
            Assert.True(mainWindow.IsSettingsVisible && mainWindow.IsChangeClientVisible && !mainWindow.IsLogoutVisible);

            // Twenty-three characters, the same length as the key the settings tests accept; the
            // Deploy page event is published again because entering the page is what makes the
            // window look at the key.
            client.LicenseKey = new string('K', 23).ToSecureString();
            harness.EventAggregator.Publish(new PageChangedEvent(PageType.Deploy));
            Assert.Null(mainWindow.ConfigurationMessage);
        }

        [Fact]
        public void LeavingTheDeployPageSavesItsScanSettings()
        {
            var harness = new Harness();
            var mainWindow = harness.CreateMainWindow();
            harness.AddClient();
            // Saving first puts a settings file on disk, so the fresh SettingsService further down
            // has something to load.
            harness.Settings.Save();
            harness.EventAggregator.Publish(new PageChangedEvent(PageType.Deploy));
            var deploy = (DeployPageViewModel)mainWindow.CurrentView;

            deploy.ScanOptions.First(x => x.ParameterName == "-remove").IsChecked = true;
            deploy.ScanOptions.First(x => x.ParameterName == "-ark").IsChecked = true;
            deploy.SelectedScanType = "Hyper";
            // The fake dialog returns this path when browsed, so the command stores it as the
            // exclusions file.
            harness.Dialogs.BrowseResult = Path.GetFullPath("exclusions.txt");
            deploy.BrowseExclusionsCommand.Execute(null);
            // Switching to any other page is what triggers the save; no save command is run.
            harness.EventAggregator.Publish(new PageChangedEvent(PageType.SelectClient));

            // A new SettingsService reads the file from disk, so these checks see what was
            // persisted; the options left untouched keep their defaults, NoReboot off and no
            // custom database file.
            var saved = new SettingsService(harness.Log).GetCurrentClient;
            Assert.True(saved.ScanRemove && saved.ScanArk && !saved.ScanNoReboot);
            Assert.Equal("Hyper", saved.ScanType);
            Assert.Equal(harness.Dialogs.BrowseResult, saved.ExclusionsFile);
            Assert.Null(saved.CustomDbFile);
        }
    }
}
