/*
 * Action result that sets a status code, 200 OK by default. When Data is non-null, it serialises
 * Data in a format chosen by the route value "format". Only the exact lowercase "xml" selects
 * XmlResult; "json", a missing value or any other string, such as "XML", uses LargeJsonResult.
 * With null Data only the status code is sent.
 */
using Microsoft.AspNetCore.Mvc;
using System.Net;

namespace api.Results
{
    public class ObjectResult : ActionResult
    {
        public object Data { get; set; }

        public HttpStatusCode ResponseStatusCode { get; set; }

        public ObjectResult(object data)
        {
            ResponseStatusCode = HttpStatusCode.OK;
            Data = data;
        }
        public ObjectResult(object data, HttpStatusCode responseStatus )
        {
            Data = data;
            ResponseStatusCode = responseStatus;
        }

        public object GetData
        {
            get { return Data; }
        }

        public override void ExecuteResult(ActionContext context)
        {
            context.HttpContext.Response.StatusCode = (int)ResponseStatusCode;
            if (Data != null)
            {
                // A missing or null "format" route value becomes an empty string, which reaches
                // the default JSON branch.
                string responseFormat = (context.RouteData.Values["format"] != null) ? context.RouteData.Values["format"].ToString() : string.Empty;
                switch (responseFormat)
                {
                    case "xml":
                        context.HttpContext.Response.ContentType = "text/xml";
                        new API.Results.XmlResult(Data).ExecuteResult(context);
                       break;
                    case "json":
                    default:
                        context.HttpContext.Response.ContentType = "application/json; charset=ISO-8859-1";
                        new LargeJsonResult(Data).ExecuteResult(context);
                        break;
                }
            }
        }
    }
}
