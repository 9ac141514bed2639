/*
 * Loads a work item's comments from TFS over REST, page by page, into an in-memory list that the
 * base collection exposes through Comments. Fetch must run before the collection holds anything.
 * Each request asks for up to 200 comments starting at a 1-based position, and the loop stops once
 * the gathered count reaches the server's total or after five pages.
 */
using Microsoft.TeamFoundation.WorkItemTracking.WebApi;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi.Models;
using synchronizer.Connectors.Generic.Models.Comments;
using synchronizer.Connectors.Tfs.Models;
using synchronizer.Connectors.Tfs.Rest.Fetching;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace synchronizer.Connectors.Tfs.Rest.Models
{
    public class TfsRestCommentCollection : TfsCommentCollection, IFetchableCommentCollection
    {
        private const int MAX_COMMENTS_PER_PAGE = 200; // according to doc max is 200
        private const int MAX_NUMBER_OF_PAGES_TO_FETCH = 5; //5*200 = 1000 comments 

        /// <summary>
        /// Nothing clears this list, so each Fetch call adds to whatever earlier calls added.
        /// </summary>
        private readonly List<TfsComment> commentsList = new List<TfsComment>();
        protected override IEnumerable<Comment> Comments => commentsList;

        private readonly int workItemId;
        private readonly SafeVssConnection safeVssConnection;

        public TfsRestCommentCollection(int workItemId, SafeVssConnection safeVssConnection)
        {
            this.workItemId = workItemId;
            this.safeVssConnection = safeVssConnection;
        }

        public async Task Fetch(CancellationToken cancellationToken)
        {
            WorkItemTrackingHttpClient workItemHttpClient = safeVssConnection.GetClient<WorkItemTrackingHttpClient>();
            int page = 0;
            while (page < MAX_NUMBER_OF_PAGES_TO_FETCH)
            {
                int fromItem = MAX_COMMENTS_PER_PAGE * page + 1; //should be 1,201,401 etc...
                var comments = await workItemHttpClient.GetCommentsAsync(workItemId, fromItem, MAX_COMMENTS_PER_PAGE, cancellationToken: cancellationToken);
            
                foreach (WorkItemComment workItemComment in comments.Comments)
                {
                    commentsList.Add(new TfsComment(workItemComment)); 
                }

                // TotalCount is the server's full count, not this page's size. Example: with 450
                // comments, the list holds 200, then 400, then 450, so the loop stops after three
                // requests. With more than 1000 comments, the loop ends after five pages and the
                // rest are not loaded.
                if (commentsList.Count >= comments.TotalCount)
                    break;
                page++;
            }
        }
    }
}
