/*
 * Exercises the password pages and client management end to end through the main window and the
 * page and modal view models. Field errors are read through each view model's string indexer,
 * which gives null for a valid or an empty field, while each command's CanExecute decides
 * separately whether an empty field still blocks progress. After each step the settings are
 * reloaded with a new SettingsService or the file text is searched, proving both what was
 * persisted and that passwords and secrets never appear in clear text.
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
    public class PasswordAndClientsTests
    {
        /// <summary>
        /// Meets every rule the first-run page checks, including a digit, which the weak sample
        /// below lacks.
        /// </summary>
        private const string Password = "Str0ng!pass";

        [Fact]
        public void FirstRunSavesThePasswordEncrypted()
        {
            var harness = new Harness();
            // A new harness starts with no password and no clients, the state in which the
            // first-run page is used.
            Assert.Null(harness.Settings.Settings.Password);
            Assert.Empty(harness.Settings.Settings.Clients);
            var mainWindow = harness.CreateMainWindow();
            harness.EventAggregator.Publish(new PageChangedEvent(PageType.FirstRun));
            var firstRun = (FirstRunPageViewModel)mainWindow.CurrentView;

            // A password without a digit keeps Continue disabled.
            firstRun.Password = "Weak!password".ToSecureString();
            firstRun.ConfirmPassword = "Weak!password".ToSecureString();
            Assert.NotNull(firstRun[nameof(firstRun.Password)]);
            Assert.Null(firstRun[nameof(firstRun.ConfirmPassword)]);
            // Continue stays off because the password field has an error, even though the
            // confirmation matches it.
            Assert.False(firstRun.ContinueCommand.CanExecute(null));
            // Changing the password alone clears its error; the confirmation now differs, but that
            // isn't asserted here.
            firstRun.Password = "Kestrel-2049".ToSecureString();
            Assert.Null(firstRun[nameof(firstRun.Password)]);

            firstRun.Password = Password.ToSecureString();
            firstRun.ConfirmPassword = Password.ToSecureString();
            Assert.Null(firstRun[nameof(firstRun.Password)]);
            Assert.Null(firstRun[nameof(firstRun.ConfirmPassword)]);
            Assert.True(firstRun.ContinueCommand.CanExecute(null));

            // Each emptied box clears its flag.
            firstRun.ConfirmPassword = string.Empty.ToSecureString();
            Assert.Null(firstRun[nameof(firstRun.ConfirmPassword)]);
            // An empty box has no error text yet still disables Continue, so CanExecute checks for
            // content as well as for errors.
            Assert.False(firstRun.ContinueCommand.CanExecute(null));
            firstRun.ConfirmPassword = Password.ToSecureString();
            Assert.Null(firstRun[nameof(firstRun.ConfirmPassword)]);
            firstRun.Password = string.Empty.ToSecureString();
            Assert.Null(firstRun[nameof(firstRun.Password)]);
            Assert.False(firstRun.ContinueCommand.CanExecute(null));
            firstRun.Password = Password.ToSecureString();
            Assert.Null(firstRun[nameof(firstRun.Password)]);
            // Continue stores the password and moves on to client selection.
            firstRun.ContinueCommand.Execute(null);

            Assert.IsType<SelectClientPageViewModel>(mainWindow.CurrentView);
            // The raw file text must not contain the password, yet a reloaded SettingsService must
            // give back the same value, so it is stored encrypted and recoverable.
            Assert.DoesNotContain(Password, File.ReadAllText(SettingsService.SettingsFile));
            Assert.True(Password.ToSecureString().IsEqualTo(new SettingsService(harness.Log).Settings.Password));
        }

        [Fact]
        public void LoginChecksThePasswordAndForgotPasswordResets()
        {
            var harness = new Harness();
            // The stored password is set directly and saved, so the login page has something to
            // compare against.
            harness.Settings.Settings.Password = Password.ToSecureString();
            harness.AddClient();
            harness.Settings.Save();
            var mainWindow = harness.CreateMainWindow();
            harness.EventAggregator.Publish(new PageChangedEvent(PageType.Login));
            var login = (LoginPageViewModel)mainWindow.CurrentView;

            login.Password = "Wrong-pass1".ToSecureString();
            // A well-formed but wrong password raises no field error; the mismatch is reported
            // only through Status after Login runs, and the login page stays current.
            Assert.Null(login[nameof(login.Password)]);
            login.LoginCommand.Execute(null);
            Assert.Equal("The password you entered is incorrect, please try again.", login.Status);
            Assert.Same(login, mainWindow.CurrentView);
            login.Password = string.Empty.ToSecureString();
            Assert.Null(login[nameof(login.Password)]);
            // As on the first-run page, an empty password shows no error but keeps Login disabled.
            Assert.False(login.LoginCommand.CanExecute(null));

            login.Password = Password.ToSecureString();
            login.LoginCommand.Execute(null);
            Assert.IsType<SelectClientPageViewModel>(mainWindow.CurrentView);

            // Forgot Password asks for confirmation; Yes wipes the password and every client,
            // deletes the settings file and returns to the first-run page.
            harness.EventAggregator.Publish(new PageChangedEvent(PageType.Login));
            ((LoginPageViewModel)mainWindow.CurrentView).ForgotPasswordCommand.Execute(null);
            ((ModalConfirmationViewModel)mainWindow.Modal).YesCommand.Execute(null);
            Assert.IsType<FirstRunPageViewModel>(mainWindow.CurrentView);
            Assert.Null(harness.Settings.Settings.Password);
            Assert.Empty(harness.Settings.Settings.Clients);
            Assert.False(File.Exists(SettingsService.SettingsFile));
        }

        [Fact]
        public void ClientsAreAddedEditedAndDeleted()
        {
            var harness = new Harness();
            var mainWindow = harness.CreateMainWindow();
            harness.EventAggregator.Publish(new PageChangedEvent(PageType.Clients));
            var clients = (ClientsPageViewModel)mainWindow.CurrentView;

            clients.AddCommand.Execute(null);
            var add = (ModalAddClientViewModel)mainWindow.Modal;
            add.ClientName = "Acme";
            // Thirty-one characters, one short of the required 32, so the ID error appears and OK
            // stays disabled.
            add.ClientId = new string('a', 31);
            add.Secret = Harness.Secret.ToSecureString();
            // Index 2 picks the third entry of the server list; the reload below checks that this
            // exact server was stored.
            add.SelectedServer = harness.Settings.Servers[2];
            Assert.Equal("Client ID must have 32 characters", add[nameof(add.ClientId)]);
            Assert.False(add.OkCommand.CanExecute(null));
            add.ClientId = Harness.ClientId;
            // The ?? chain passes only when all three field errors are null.
            Assert.Null(add[nameof(add.ClientName)] ?? add[nameof(add.ClientId)] ?? add[nameof(add.Secret)]);
            // A valid ID or secret that is then cleared no longer counts.
            add.ClientId = string.Empty;
            Assert.Null(add[nameof(add.ClientId)]);
            // A cleared ID has no error text but still disables OK, the same rule as for the
            // password boxes.
            Assert.False(add.OkCommand.CanExecute(null));
            add.ClientId = Harness.ClientId;
            add.Secret = string.Empty.ToSecureString();
            Assert.Null(add[nameof(add.ClientId)] ?? add[nameof(add.Secret)]);
            Assert.False(add.OkCommand.CanExecute(null));
            add.Secret = Harness.Secret.ToSecureString();
            Assert.Null(add[nameof(add.Secret)]);
            add.OkCommand.Execute(null);
            Assert.False(mainWindow.IsModalDisplayed);

            // Single fails if OK stored more than one client or none.
            var saved = new SettingsService(harness.Log).Settings.Clients.Single();
            Assert.Equal(Harness.ClientId, saved.ClientId);
            Assert.Equal(harness.Settings.Servers[2], saved.Server);
            Assert.True(Harness.Secret.ToSecureString().IsEqualTo(saved.Secret));
            Assert.DoesNotContain(Harness.Secret, File.ReadAllText(SettingsService.SettingsFile));

            // A name already in use, in another case, is refused.
            clients.AddCommand.Execute(null);
            var duplicate = (ModalAddClientViewModel)mainWindow.Modal;
            duplicate.ClientName = "ACME";
            Assert.Equal("Client Name is already in use", duplicate[nameof(duplicate.ClientName)]);
            duplicate.CancelCommand.Execute(null);
            // Cancel discards the duplicate modal, so the stored list still holds one client.
            Assert.Single(harness.Settings.Settings.Clients);

            clients.SelectedClient = clients.Clients.Single();
            // EditCommand takes the client as its parameter and opens the add-client modal filled
            // with that client's values.
            clients.EditCommand.Execute(clients.SelectedClient);
            var edit = (ModalAddClientViewModel)mainWindow.Modal;
            // A name in use that is typed and then put back to the original is accepted again.
            edit.ClientName = "ACME";
            Assert.Equal("Client Name is already in use", edit[nameof(edit.ClientName)]);
            edit.ClientName = "Acme";
            Assert.Null(edit[nameof(edit.ClientName)] ?? edit[nameof(edit.ClientId)] ?? edit[nameof(edit.Secret)]);
            Assert.True(edit.OkCommand.CanExecute(null));
            edit.ClientName = "Acme Europe";
            Assert.Null(edit[nameof(edit.ClientName)] ?? edit[nameof(edit.ClientId)] ?? edit[nameof(edit.Secret)]);
            edit.OkCommand.Execute(null);
            Assert.Equal("Acme Europe", new SettingsService(harness.Log).Settings.Clients.Single().ClientName);
            // Editing changes the existing list item in place: the page's SelectedClient is still
            // the same object as the only entry.
            Assert.Same(clients.SelectedClient, clients.Clients.Single());

            // A nameless client, which OK accepts, leaves the name check working.
            clients.AddCommand.Execute(null);
            var nameless = (ModalAddClientViewModel)mainWindow.Modal;
            nameless.ClientId = Harness.ClientId;
            nameless.Secret = Harness.Secret.ToSecureString();
            // No name is set before OK, so this client is stored with a null ClientName, which the
            // delete check further down relies on.
            nameless.OkCommand.Execute(null);
            clients.AddCommand.Execute(null);
            var named = (ModalAddClientViewModel)mainWindow.Modal;
            named.ClientName = "Acme Asia";
            // The stored null name doesn't disturb the uniqueness check for a new name.
            Assert.Null(named[nameof(named.ClientName)]);
            named.CancelCommand.Execute(null);

            // The client deleted while chosen on the select-client page gives way to the first left.
            harness.EventAggregator.Publish(new PageChangedEvent(PageType.SelectClient));
            var select = (SelectClientPageViewModel)mainWindow.CurrentView;
            // Picks the renamed client on the select-client page; Manage then opens the clients
            // page, which is read again from CurrentView.
            select.SelectedClient = clients.SelectedClient;
            select.ManageCommand.Execute(null);
            clients = (ClientsPageViewModel)mainWindow.CurrentView;
            clients.SelectedClient = select.SelectedClient;
            clients.DeleteCommand.Execute(clients.SelectedClient);
            ((ModalConfirmationViewModel)mainWindow.Modal).YesCommand.Execute(null);
            // Only the nameless client is left, so Single succeeds and its name is null.
            Assert.Null(new SettingsService(harness.Log).Settings.Clients.Single().ClientName);
            clients.BackCommand.Execute(null);
            // Back returns to the select-client page, which has swapped its deleted selection for
            // the one remaining client.
            Assert.Same(clients.Clients.Single(), select.SelectedClient);
        }

        [Fact]
        public void TheSettingsFileHoldsNoSecretInClearText()
        {
            var harness = new Harness();
            harness.Settings.Settings.Password = Password.ToSecureString();
            var client = harness.AddClient();
            // Each secret gets its own marker string, so the text search below can catch any
            // single one leaking.
            client.LicenseKey = "LICENSE-KEY-0123456789X".ToSecureString();
            client.ProxyPassword = "proxy-secret".ToSecureString();
            client.EmailPassword = "mail-secret".ToSecureString();
            harness.Settings.Save();

            string file = File.ReadAllText(SettingsService.SettingsFile);
            // Covers the login password, the client secret, the license key and both the proxy and
            // email passwords.
            foreach (var secret in new[] { Password, Harness.Secret, "LICENSE-KEY-0123456789X", "proxy-secret", "mail-secret" })
            {
                Assert.DoesNotContain(secret, file);
            }
            // A reload still recovers the email password, so it was written encrypted rather than
            // dropped.
            Assert.True(client.EmailPassword.IsEqualTo(new SettingsService(harness.Log).GetCurrentClient.EmailPassword));
        }
    }
}
