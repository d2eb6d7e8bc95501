/*
 * Represents one report row for binding: identity values fixed at construction, plus a ClientName,
 * parsed scan data and a checkbox state that can change later. Only IsChecked raises a change
 * notification.
 */
using Draberia.Common;

namespace Draberia.Data
{
  internal class ReportData : ObservableObject
  {
    private bool _isChecked = false;

    /// <summary>
    /// Defaults to true and raises no notification, so a bound view will not refresh if this
    /// changes after binding.
    /// </summary>
    public bool IsDisplayed { get; set; } = true;
    internal ReportData(System.DateTime timeStamp, string filePath, string clientId, string hostName, string deviceId, bool isCompleted)
    {
      TimeStamp = timeStamp;
      FilePath = filePath;
      ClientId = clientId;
      HostName = hostName;
      DeviceId = deviceId;
      IsCompleted = isCompleted;
    }

    public System.DateTime TimeStamp { get; }
    public string FilePath { get; }
    public string ClientId { get; }
    public string ClientName { get; set; }
    public string HostName { get; }
    public string DeviceId { get; }
    public bool IsCompleted { get; }

    public MbbrScanData ScanData { get; set; }

    /// <summary>
    /// Calls OnPropertyChanged on every set, even when the new value equals the old one.
    /// </summary>
    public bool IsChecked
    {
      get => _isChecked;
      set
      {
        _isChecked = value;
        OnPropertyChanged(nameof(IsChecked));
      }
    }
  }
}
