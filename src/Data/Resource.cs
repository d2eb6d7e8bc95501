/*
 * One result entry of a command session as returned under "resources", with its sequence number,
 * completion flag, captured output and error text, offline queuing flags and creation time.
 */
using Newtonsoft.Json;
using System;

namespace Draberia.Data
{
	public class Resource
	{
		[JsonProperty(PropertyName = "session_id")]
		public string SessionId { get; set; }

		[JsonProperty(PropertyName = "sequence_id")]
		public int SequenceId { get; set; }

		[JsonProperty(PropertyName = "cloud_request_id")]
		public string CloudRequestId { get; set; }

		/// <summary>
		/// Comes from queued_command_offline, while OfflineQueued comes from offline_queued; each
		/// is mapped on its own and the two are not reconciled here.
		/// </summary>
		[JsonProperty(PropertyName = "queued_command_offline")]
		public bool QueuedCommandOffline { get; set; }

		/// <summary>
		/// False when the key is absent, since bool defaults to false.
		/// </summary>
		[JsonProperty(PropertyName = "complete")]
		public bool Complete { get; set; }

		/// <summary>
		/// Stdout and Stderr hold the command's text output and stay null when their keys are
		/// missing.
		/// </summary>
		[JsonProperty(PropertyName = "stdout")]
		public string Stdout { get; set; }

		[JsonProperty(PropertyName = "stderr")]
		public string Stderr { get; set; }

		[JsonProperty(PropertyName = "offline_queued")]
		public bool OfflineQueued { get; set; }

		[JsonProperty(PropertyName = "created_at")]
		public DateTime CreatedAt { get; set; }

		[JsonProperty(PropertyName = "base_command")]
		public string BaseCommand { get; set; }
	}
}
