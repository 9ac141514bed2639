/*
 * Echo endpoint at api/test/testone that answers GET and POST with 200 and "You've said: "
 * followed by the optional route segment, which is empty when omitted.
 */
using System.Net;
using System.Net.Http;
using System.Web.Http;

namespace synchronizer.Tfs4jira2.Controllers.Api
{
    [RoutePrefix("api/test")]
    public class TestController : ApiController
    {
        [HttpGet]
        [HttpPost]
        [Route("testone/{s?}")]
        public HttpResponseMessage TestOne(string s = null)
        {
            return new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = new StringContent($"You've said: {s}")
            };
        }
    }
}
