// Stand-in for WPF's Application under Mono, used only by the tests: it lets the runtime load
// IntegrationTool.App's type. Nothing of WPF runs through it.
namespace System.Windows
{
    public class Application
    {
    }
}
