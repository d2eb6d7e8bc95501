/*
 * Builds every service by hand at startup and hands them to the main window's view model. It then
 * publishes the first page and only afterwards awaits the update check, so the first page never
 * waits for the update server. The window and its view model exist before either event is
 * published.
 */
using System.Windows;
using Draberia.Enums;
using Draberia.Events;
using Draberia.Logging;
using Draberia.Services;
using Draberia.ViewModels;
using Draberia.Views;

namespace IntegrationTool
{
    /// <summary>
    /// Creates the services and the main window, shows the first page and checks for updates.
    /// </summary>
    public partial class App : Application
    {
        protected override async void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            var log = LogConfiguration.CreateLogger();
            var syslog = new Syslog();
            var eventAggregator = new EventAggregator();
            var settingsService = new SettingsService(log);
            var emailService = new EmailService(log);
            var scanReportsService = new ScanReportsService(log);
            var dialogService = new DialogService(log, eventAggregator, scanReportsService, settingsService, emailService);
            var updateService = new UpdateService(log, "updates.vendor.example");

            MainWindow = new MainWindow
            {
                DataContext = new MainWindowViewModel(log, syslog, eventAggregator, settingsService, dialogService,
                    scanReportsService, emailService, updateService)
            };
            MainWindow.Show();

            // A null saved password means no password has been set yet, so the first-run page is
            // shown instead of the login page.
            eventAggregator.Publish(new PageChangedEvent(settingsService.Settings.Password == null ? PageType.FirstRun : PageType.Login));

            string version = await updateService.CheckForUpdates();
            if (version != null)
            {
                eventAggregator.Publish(new NewVersionEvent(version));
            }
        }
    }
}
