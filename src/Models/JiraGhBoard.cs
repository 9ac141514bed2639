/*
 * Builds a board from Jira JSON, reading the id and name directly.
 */
using Newtonsoft.Json.Linq;

namespace synchronizer.Models
{
    public class JiraGhBoard
    {
        public int Id;
        public bool IsSprintSupportEnabled;
        public string Name;

        public static JiraGhBoard FromJToken(JToken jToken)
        {
            var ghBoard = new JiraGhBoard
            {
                Id = jToken["id"].Value<int>(),
                Name = jToken["name"].Value<string>()
            };
            // Sprint support comes from sprintSupportEnabled when that key is present, otherwise
            // from a type equal to scrum (case-sensitive). With neither key, it stays false.
            if (jToken["sprintSupportEnabled"] != null)
            {
                ghBoard.IsSprintSupportEnabled = jToken["sprintSupportEnabled"].Value<bool>();
            }
            else if (jToken["type"] != null)
            {
                ghBoard.IsSprintSupportEnabled = jToken["type"].Value<string>().Equals("scrum");
            }
            return ghBoard;
        }
    }
}
