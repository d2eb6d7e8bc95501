/*
 * Request body for a command sent to one device in a session; SessionId and DeviceId are public
 * fields, which Json.NET serializes just like the properties.
 */
using Newtonsoft.Json;

namespace Draberia.Data
{
	public class CommandData
	{
		[JsonProperty(PropertyName = "session_id")]
		public string SessionId;

		[JsonProperty(PropertyName = "device_id")]
		public string DeviceId;

		[JsonProperty(PropertyName = "base_command")]
		public string BaseCommand { get; set; }

		[JsonProperty(PropertyName = "command_string")]
		public string CommandString { get; set; }
	}
}
