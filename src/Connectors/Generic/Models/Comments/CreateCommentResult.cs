/*
 * Immutable result pairing a comment creation request with the identifier of the comment created
 * for it.
 */
namespace synchronizer.Connectors.Generic.Models.Comments
{
    public class CreateCommentResult
    {
        public CommentToCreate CommentToCreate { get; }
        public int CreatedCommentIdentifier { get; }

        public CreateCommentResult(CommentToCreate commentToCreate, int createdCommentIdentifier)
        {
            CommentToCreate = commentToCreate;
            CreatedCommentIdentifier = createdCommentIdentifier;
        }
    }
}
