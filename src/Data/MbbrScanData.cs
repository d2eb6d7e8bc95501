/*
 * Models a scan report read from JSON: application and database versions, the logged-on user and
 * OS, scan timing and options under sourceDetails, and a list of threats. Each threat has a main
 * trace describing the affected object, its hashes and paths, and the clean action and result.
 * Every type is internal and mapped through explicit camelCase keys. Status and Error are excluded
 * from JSON and can only be set in code.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace Draberia.Data
{
	internal class MbbrScanData
	{
		[JsonProperty(PropertyName = "applicationVersion")]
		public string ApplicationVersion { get; set; }

		[JsonProperty(PropertyName = "dbSDKUpdatePackageVersion")]
		public string DatabaseVersion { get; set; }

		/// <summary>
		/// Nullable, so a missing or null value stays null instead of failing or becoming
		/// DateTime.MinValue.
		/// </summary>
		[JsonProperty(PropertyName = "detectionDateTime")]
		public DateTime? DetectionDateTime { get; set; }

		[JsonProperty(PropertyName = "id")]
		public string Id { get; set; }

		[JsonProperty(PropertyName = "loggedOnUserName")]
		public string LoggedOnUserName { get; set; }

		[JsonProperty(PropertyName = "os")]
		public string OS { get; set; }

		[JsonProperty(PropertyName = "sourceDetails")]
		public SourceDetailsData SourceDetails { get; set; }

		/// <summary>
		/// Threats and ThreatsDetected are read independently; nothing checks that the count
		/// matches the list length, and Threats is null when its key is absent.
		/// </summary>
		[JsonProperty(PropertyName = "threats")]
		public List<ThreatData> Threats { get; set; }

		[JsonProperty(PropertyName = "threatsDetected")]
		public int ThreatsDetected { get; set; }

		/// <summary>
		/// Excluded from JSON, so deserializing never fills these and serializing never emits them.
		/// </summary>
		[JsonIgnore]
		public string Status { get; set; }

		[JsonIgnore]
		public string Error { get; set; }
	}

	internal class ThreatData
	{
		[JsonProperty(PropertyName = "mainTrace")]
		public MainTraceData MainTrace { get; set; }

		[JsonProperty(PropertyName = "threatName")]
		public string ThreatName { get; set; }

		[JsonProperty(PropertyName = "rulesVersion")]
		public string RulesVersion { get; set; }
	}

	internal class MainTraceData
	{
		[JsonProperty(PropertyName = "cleanAction")]
		public string CleanAction { get; set; }

		[JsonProperty(PropertyName = "cleanResult")]
		public string CleanResult { get; set; }

		/// <summary>
		/// Nullable, so a trace without a clean time deserializes with null here.
		/// </summary>
		[JsonProperty(PropertyName = "cleanTime")]
		public DateTime? CleanTime { get; set; }

		[JsonProperty(PropertyName = "id")]
		public string Id { get; set; }

		[JsonProperty(PropertyName = "resolvedPath")]
		public string ResolvedPath { get; set; }

		[JsonProperty(PropertyName = "objectMD5")]
		public string ObjectMD5 { get; set; }

		[JsonProperty(PropertyName = "objectPath")]
		public string ObjectPath { get; set; }

		[JsonProperty(PropertyName = "objectSha256")]
		public string ObjectSha256 { get; set; }

		[JsonProperty(PropertyName = "objectType")]
		public string ObjectType { get; set; }

		[JsonProperty(PropertyName = "suggestedAction")]
		public SuggestedActionData SuggestedAction { get; set; }
	}
	/// <summary>
	/// Only the isPUP flag is mapped; Json.NET skips any other keys in that object, and a missing
	/// key leaves false.
	/// </summary>
	internal class SuggestedActionData
	{
		[JsonProperty(PropertyName = "isPUP")]
		public bool IsPUP { get; set; }
	}
	internal class SourceDetailsData
	{
		[JsonProperty(PropertyName = "objectsScanned")]
		public int ObjectsScanned { get; set; }

		/// <summary>
		/// Unlike the nullable times above, these are plain DateTime values, so a missing key
		/// yields DateTime.MinValue and a null fails.
		/// </summary>
		[JsonProperty(PropertyName = "scanEndTime")]
		public DateTime ScanEndTime { get; set; }

		[JsonProperty(PropertyName = "scanStartTime")]
		public DateTime ScanStartTime { get; set; }
		
		[JsonProperty(PropertyName = "scanOptions")]
		public ScanOptionsData ScanOptions { get; set; }
	}
	internal class ScanOptionsData
	{
		[JsonProperty(PropertyName = "scanType")]
		public string ScanType { get; set; }
	}
}
