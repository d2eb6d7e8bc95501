/*
 * Declares access to settings data with save and reset, plus a server list and the current client.
 */
using System.Collections.ObjectModel;
using Draberia.Data;

namespace Draberia.Interfaces
{
    interface ISettingsService
    {
        SettingsData Settings { get; }

        void Save();

        void Reset();

        Collection<string> Servers { get; }

        ClientData GetCurrentClient { get; }
    }

}
