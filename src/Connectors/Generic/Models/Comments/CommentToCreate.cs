/*
 * Immutable request to create a comment, pairing its text with the identifier of the source
 * comment.
 */
using System.Diagnostics.CodeAnalysis;

namespace synchronizer.Connectors.Generic.Models.Comments
{
    public class CommentToCreate
    {
        /// <summary>
        /// Comment identifier, that exists in Source storage
        /// </summary>
        public int? SourceCommentIdentifier { get; }
        public string Text { get; }

        /// <summary>
        /// This constructor always sets the identifier, so it is never null here.
        /// </summary>
        public CommentToCreate(int sourceCommentIdentifier, string text)
        {
            SourceCommentIdentifier = sourceCommentIdentifier;
            Text = text;
        }
    }
}
