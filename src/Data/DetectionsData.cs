/*
 * Maps a detections response: a list under "resources" where each entry carries a device, its
 * first and last behavior times, a severity label, a status and the behaviors involved.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Draberia.Data
{
  /// <summary>
  /// Detections stays null when the response has no "resources" key, so check for null before
  /// iterating.
  /// </summary>
  public class DetectionsData
  {
    [JsonProperty(PropertyName = "resources")]
    public IList<DetectionData> Detections { get; set; }
  }

  public class DetectionData
  {
    [JsonProperty(PropertyName = "device")]
    public ResourceData Resource { get; set; }

    /// <summary>
    /// Non-nullable, so a missing key leaves DateTime.MinValue and an explicit JSON null makes
    /// Json.NET throw during deserialization.
    /// </summary>
    [JsonProperty(PropertyName = "last_behavior")]
    public System.DateTime LastBehavior { get; set; }

    [JsonProperty(PropertyName = "first_behavior")]
    public System.DateTime FirstBehavior { get; set; }

    /// <summary>
    /// The C# name differs from the JSON key: this holds the display name of the maximum severity
    /// as text, not a numeric level.
    /// </summary>
    [JsonProperty(PropertyName = "max_severity_displayname")]
    public string Severity { get; set; }

    [JsonProperty(PropertyName = "behaviors")]
    public IList<BehaviorData> Behaviors { get; set; }

    [JsonProperty(PropertyName = "status")]
    public string Status { get; set; }
  }

  public class BehaviorData
  {
    [JsonProperty(PropertyName = "filepath")]
    public string FilePath { get; set; }

    [JsonProperty(PropertyName = "ioc_description")]
    public string IocDescription { get; set; }

    [JsonProperty(PropertyName = "ioc_value")]
    public string IocValue { get; set; }

    /// <summary>
    /// Kept as the raw integer from the JSON; no mapping to named values happens here.
    /// </summary>
    [JsonProperty(PropertyName = "pattern_disposition")]
    public int PatternDisposition { get; set; }

    [JsonProperty(PropertyName = "sha256")]
    public string Sha256 { get; set; }

    [JsonProperty(PropertyName = "timestamp")]
    public System.DateTime TimeStamp { get; set; }

    [JsonProperty(PropertyName = "user_name")]
    public string UserName { get; set; }
  }
}
