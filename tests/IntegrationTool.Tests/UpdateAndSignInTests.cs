/*
 * Integration tests for the update check and the client sign-in flow, run against the harness's
 * API server. The update test drops version-named zip packages into the UPDATES_DIR folder and
 * expects a version back only when a package is newer. The sign-in test logs in from the
 * select-client page, first with a wrong secret and then with a valid one, checking the modal, the
 * current view and the published access data.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Draberia.Data;
using Draberia.Events;
using Draberia.Services;
using Draberia.ViewModels;
using Xunit;

namespace IntegrationTool.Tests
{
    public class UpdateAndSignInTests
    {
        [Fact]
        public async Task UpdateCheckReturnsOnlyANewerVersion()
        {
            var harness = new Harness();
            string updates = Environment.GetEnvironmentVariable("UPDATES_DIR");
            var service = new UpdateService(harness.Log, Harness.ApiServer);
            string package = Path.Combine(updates, "ValleNex-99.1.0.zip");
            File.WriteAllText(package, "installer");
            try
            {
                Assert.Equal("99.1.0", await service.CheckForUpdates());
            }
            finally
            {
                // Deleted in finally so that the 99.1.0 package cannot still be found by the next
                // check.
                File.Delete(package);
            }

            File.WriteAllText(Path.Combine(updates, "ValleNex-0.9.0.zip"), "old installer");
            Assert.Null(await service.CheckForUpdates());

            // A server that can't be reached is logged and gives no update.
            Assert.Null(await new UpdateService(harness.Log, "localhost:1").CheckForUpdates());
        }

        [Fact]
        public void SignInOpensTheDeployPageWithTheToken()
        {
            var harness = new Harness();
            var mainWindow = harness.CreateMainWindow();
            harness.AddClient();
            harness.AddClient(Harness.ClientId, new string('x', 40), "Wrong secret");
            harness.Settings.Settings.LastClientName = null;
            AccessData accessData = null;
            // Stays null unless a successful sign-in publishes access data.
            harness.EventAggregator.Subscribe<AccessDataChangedEvent>(e => accessData = e.AccessData);

            harness.EventAggregator.Publish(new Draberia.Events.PageChangedEvent(Draberia.Enums.PageType.SelectClient));
            var selectClient = (SelectClientPageViewModel)mainWindow.CurrentView;
            // Index 1 is the second client added, the one with the wrong secret.
            selectClient.SelectedClient = harness.Settings.Settings.Clients[1];
            selectClient.LoginCommand.Execute(null);
            // Login completes in the background, so the test polls until the error modal appears.
            Harness.WaitUntil(() => mainWindow.IsModalDisplayed);
            Assert.IsType<ModalErrorViewModel>(mainWindow.Modal);
            Assert.Same(selectClient, mainWindow.CurrentView);
            Assert.Null(accessData);

            selectClient.SelectedClient = harness.Settings.Settings.Clients[0];
            selectClient.LoginCommand.Execute(null);
            Harness.WaitUntil(() => accessData != null && mainWindow.CurrentView is DeployPageViewModel);
            Assert.False(string.IsNullOrEmpty(accessData.AccessToken));
            Assert.Equal("Test client", accessData.ClientName);
            Assert.Equal("Client: Test client", mainWindow.LoggedInClient);
            // A new SettingsService instance is read here, so this checks that the name outlived
            // the instance the page updated, not only that it was held in memory.
            Assert.Equal("Test client", new SettingsService(harness.Log).Settings.LastClientName);
            selectClient.SignOut();
        }
    }
}
