/*
 * Abstract base for a comment with text, author and revision, which only subclasses can set.
 */
namespace synchronizer.Connectors.Generic.Models.Comments
{
    public abstract class Comment
    {
        public abstract bool IsReferentialComment { get; }
        
        public string Text { get; protected set; }
        public string Author { get; protected set; }
        public int Revision { get; protected set; }
        
    }
}
