/*
 * Represents a sprint read from Jira JSON by id, name and state. Neither the constructor nor
 * FromJToken sets BoardName.
 */
using System;
using Newtonsoft.Json.Linq;

namespace synchronizer.Models {
	public class JiraGhSprint {
		public int Id;
		public string BoardName;
		public string Name;
		string state;
		
		public JiraGhSprint(int id, string name, string state) {
			Id = id;
			Name = name;
			this.state = state;
		}
		
		public static JiraGhSprint FromJToken( JToken jToken) =>
			new JiraGhSprint(
				jToken["id"].Value<int>(),
				jToken["name"].Value<string>(),
				jToken["state"].Value<string>());

		/// <summary>
		/// The state is compared ignoring case, so Closed and CLOSED both count as closed.
		/// </summary>
		public bool IsClosed() => "closed".Equals(state, StringComparison.OrdinalIgnoreCase);
	}
}
