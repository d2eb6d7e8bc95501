/*
 * One error entry, a numeric code with its message, as listed under "errors" in AccessData and
 * PostResultData.
 */
using Newtonsoft.Json;

namespace Draberia.Data
{
	public class ErrorData
	{
		[JsonProperty(PropertyName = "code")]
		public int Code { get; set; }

		[JsonProperty(PropertyName = "message")]
		public string Message { get; set; }
	}
}
