/*
 * Declares checking for and applying updates with a restart, plus channel, valid-channel list and
 * staging settings.
 */
using System.Threading.Tasks;

namespace Draberia.Interfaces
{
    interface IUpdateService
    {
        Task<string> CheckForUpdates();
        void UpdateAndRestart();
        string[] ValidChannels { get; }
        string Channel { get; set; }
        bool IsStaging { get; set; }
    }
}
