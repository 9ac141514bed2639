/*
 * Holds a branch's name, object id and URL as plain strings.
 */
namespace synchronizer.Models.Git
{
    public class Branch
    {
        public string Name { get; set; }
        public string ObjectId { get; set; }
        public string Url { get; set; }
    }
}
