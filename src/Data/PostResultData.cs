/*
 * Response to a command post: session resources under "resources" and errors under "errors",
 * either of which stays null when its key is absent.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Draberia.Data
{
	public class PostResultData
	{
		[JsonProperty(PropertyName = "resources")]
		public IList<Resource> Resources { get; set; }

		[JsonProperty(PropertyName = "errors")]
		public IList<ErrorData> Errors { get; set; }
	}
}
