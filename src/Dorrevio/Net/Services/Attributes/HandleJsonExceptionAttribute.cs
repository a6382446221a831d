/*
 * Turns an action's exception into a logged error and a 500 reply carrying the exception's
 * message.
 */
using Microsoft.AspNetCore.Mvc.Filters;
using API.Results;
using Dorrevio.Net.Utility;

namespace Dorrevio.Net.Services.Attributes
{
    /// <summary>An exception in an action is logged and answered 500 with {"Message":...}.</summary>
    public class HandleJsonExceptionAttribute : ExceptionFilterAttribute
    {
        public override void OnException(ExceptionContext context)
        {
            DorrevioException.LogException(context.ActionDescriptor.DisplayName, context.Exception.Message,
                ERROR_CODE.DORREVIO_INTERNALERROR, ERROR_SEVERITY.ERROR, context.Exception);
            context.Result = new HttpStatusCodeWithBodyResult(500, context.Exception.Message);
            // Marked handled so the framework does not rethrow the exception once the result is
            // set.
            context.ExceptionHandled = true;
        }
    }
}
