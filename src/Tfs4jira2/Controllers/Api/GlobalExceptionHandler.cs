/*
 * Turns any unhandled Web API exception into a JSON body of the form {message} and logs it. An
 * HttpException keeps its own status code, and its log level follows that code; any other
 * exception becomes a 500 logged as an error. Only the top-level catch block is handled, and the
 * response is built through the replaceable CreateResponse delegate.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http.ExceptionHandling;
using System.Web.Http.Results;
using log4net;
using synchronizer.Tfs4jira2.Exceptions;

namespace synchronizer.Tfs4jira2.Controllers.Api
{
    public class GlobalExceptionHandler : IExceptionHandler
    {
        public delegate HttpResponseMessage CreateResponseDelegate(ExceptionHandlerContext context, HttpStatusCode code, object content);

        private static readonly ILog Log = LogManager.GetLogger(typeof (GlobalExceptionHandler));

        /// <summary>
        /// A public field, so the response factory can be replaced; the default builds the response
        /// from the request with content negotiation.
        /// </summary>
        public CreateResponseDelegate CreateResponse = (context, code, content) => context.Request.CreateResponse(code, content);

        public Task HandleAsync(ExceptionHandlerContext context, CancellationToken cancellationToken)
        {
            if (this.ShouldHandle(context))
            {
                var httpEx = context.Exception as HttpException;
                if (httpEx != null)
                {
                    context.Result = new ResponseMessageResult(this.CreateResponse(context, httpEx.StatusCode, new {message = httpEx.Message}));

                    var statusCode = (int) httpEx.StatusCode;
                    // Example: 502 logs the message as an error, 404 as a warning and 304 only at
                    // debug level; the full exception is written at debug level in every branch.
                    if (statusCode >= 500)
                    {
                        Log.Error(context.Exception.Message);
                        Log.Debug(context.Exception);
                    }
                    else if (statusCode >= 400)
                    {
                        Log.Warn(context.Exception.Message);
                        Log.Debug(context.Exception);
                    }
                    else
                    {
                        Log.Debug(context.Exception.Message, context.Exception);
                    }
                }
                else
                {
                    context.Result = new ResponseMessageResult(CreateResponse(context, HttpStatusCode.InternalServerError, new {message = context.Exception.Message}));
                    Log.Error(context.Exception.Message, context.Exception);
                }
            }

            // When ShouldHandle is false, context.Result stays unset, so the exception is not
            // translated here.
            return Task.FromResult(0);
        }

        private bool ShouldHandle(ExceptionHandlerContext context)
        {
            // It's possible that another exception handler was registered after
            // this one, in which can it "wins" and handles the exception in its
            // own way. We want this exception handler to be the last one, after
            // all others are executed
            return context.ExceptionContext.CatchBlock.IsTopLevel;
        }
    }

    public class HttpStatusCodeExt
    {
        /// <summary>
        /// HttpStatusCode has no named member for 424, so the value is cast from the integer.
        /// </summary>
        public const HttpStatusCode FailedDependency = (HttpStatusCode)424;
    }
}
