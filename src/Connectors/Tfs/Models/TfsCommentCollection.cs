/*
 * TFS comment collection that keeps comments waiting to be created apart from the existing
 * comments a subclass supplies.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using synchronizer.Connectors.Generic.Models.Comments;

namespace synchronizer.Connectors.Tfs.Models
{
    public abstract class TfsCommentCollection: ICommentCollection
    {
        private readonly List<CommentToCreate> commentsToBeCreated = new List<CommentToCreate>();
        protected abstract IEnumerable<Comment> Comments { get; } 
        /// <summary>
        /// AsEnumerable returns the live list, so this view reflects later Add and Clear calls.
        /// </summary>
        public IEnumerable<CommentToCreate> CommentsToCreate => commentsToBeCreated.AsEnumerable();

        public void Add(CommentToCreate commentToCreate)
        {
            if (commentToCreate == null)
                throw new ArgumentNullException(nameof(commentToCreate));
            
            commentsToBeCreated.Add(commentToCreate);
        }

        /// <summary>
        /// Empties only the pending list and leaves existing comments untouched.
        /// </summary>
        public void ClearCommentsToCreate()
        {
            commentsToBeCreated.Clear();
        }

        /// <summary>
        /// Enumeration yields only the existing comments, never the pending ones in
        /// CommentsToCreate.
        /// </summary>
        public virtual IEnumerator<Comment> GetEnumerator()
        {
            return Comments.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
