using Draberia.Enums;
using Draberia.Events;
using Draberia.Services;
using Draberia.ViewModels;
using Serilog;
using Xunit;

namespace IntegrationTool.Tests
{
    public class MainWindowViewModelTests
    {
        static MainWindowViewModelTests()
        {
            System.AppDomain.CurrentDomain.AssemblyResolve += (s, e) =>
                e.Name.StartsWith("PresentationFramework") ? System.Reflection.Assembly.LoadFrom("/tmp/pf/out/PresentationFramework.dll") : null;
        }

        [Fact]
        public void ChangesPageOnPageChangedEvent()
        {
            var log = new LoggerConfiguration().CreateLogger();
            var eventAggregator = new EventAggregator();
            var settings = new SettingsService(log);
            var vm = new MainWindowViewModel(log, new Draberia.Logging.Syslog(), eventAggregator, settings, null, new ScanReportsService(log), new EmailService(log), null);
            eventAggregator.Publish(new PageChangedEvent(PageType.Login));
            Assert.IsType<LoginPageViewModel>(vm.CurrentView);
            Assert.Contains("v.1.0.0", vm.TitlebarText);
        }
    }
}
