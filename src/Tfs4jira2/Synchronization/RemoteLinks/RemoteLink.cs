/*
 * Represents a remote link identified by its URL. Equality compares URLs through EqualsTrim and
 * ignores the title. The copy constructor marks the copy as to be created, whereas links built
 * from a URL are not.
 */
using synchronizer.Extensions;

namespace synchronizer.Tfs4jira2.Synchronization.RemoteLinks
{
    public class RemoteLink
    {
        public string Url { get; }

        public string Title { get; }
        public bool ShouldBeCreated { get; }
            
        public RemoteLink(RemoteLink source)
        {
            Url = source.Url;
            Title = source.Title;
            ShouldBeCreated = true;
        }

        /// <summary>
        /// The URL doubles as the title.
        /// </summary>
        public RemoteLink(string url) : this (url, url)
        {
        }

        public RemoteLink(string url, string title)
        {
            Url = url;
            Title = title;
            ShouldBeCreated = false;
        }

        public override bool Equals(object obj)
        {
            RemoteLink other = obj as RemoteLink;
            return other != null && Url.EqualsTrim(other.Url);
        }

        public override int GetHashCode()
        {
            if (Url == null)
            {
                return 0;
            }

            return Url.GetHashCode();
        }

        public override string ToString()
        {
            return $"[Url=\"{Url}\",Title=\"{Title}\"]";
        }
    }
}
