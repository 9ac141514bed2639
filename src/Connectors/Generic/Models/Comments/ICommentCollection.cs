/*
 * Enumerates existing comments and keeps a separate pending list of comments to create, which Add
 * extends and ClearCommentsToCreate empties.
 */
using System.Collections.Generic;

namespace synchronizer.Connectors.Generic.Models.Comments
{
    public interface ICommentCollection : IEnumerable<Comment>
    {

        IEnumerable<CommentToCreate> CommentsToCreate { get; }

        void ClearCommentsToCreate();

        void Add(CommentToCreate commentToCreate);
    }
}
