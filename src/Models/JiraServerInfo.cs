/*
 * Reads Jira's serverTime from JSON into a DateTimeOffset, keeping the offset it was sent with.
 */
using System;
using System.Globalization;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace synchronizer.Models {
	public class JiraServerInfo {
		public DateTimeOffset ServerTime { get; private set; }

		public static JiraServerInfo FromJson(string json) {
            // Turning off date parsing keeps serverTime as its original text. ParseExact then
            // requires that text to match the given pattern exactly.
            var reader = new JsonTextReader(new StringReader(json)) {
				DateParseHandling = DateParseHandling.None
			};
            
            var result = new JiraServerInfo {
				ServerTime = DateTimeOffset.ParseExact(JObject.Load(reader)["serverTime"].Value<string>(), "yyyy-MM-ddTHH:mm:ss.fffzzz", CultureInfo.InvariantCulture)
			};
            
			return result;
		}
	}
}
