/*
 * Holds an OAuth 2.0 style token response (token, type, lifetime and any errors) mapped from
 * snake_case JSON keys, plus client details that exist only in memory.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Draberia.Data
{
	public class AccessData
	{
		[JsonProperty(PropertyName = "access_token")]
		public string AccessToken { get; set; }

		[JsonProperty(PropertyName = "token_type")]
		public string TokenType { get; set; }

		[JsonProperty(PropertyName = "expires_in")]
		public long ExpiresIn { get; set; }

		[JsonProperty(PropertyName = "errors")]
		public IList<ErrorData> Errors { get; set; }

		/// <summary>
		/// Ignored by the serializer, so ClientId, ClientName and BaseUrl are never read from or
		/// written to the token JSON and must be set in code.
		/// </summary>
		[JsonIgnore]
		public string ClientId { get; set; }

		[JsonIgnore]
		public string ClientName { get; set; }
		[JsonIgnore]
		public string BaseUrl { get; set; }
	}
}
