/*
 * Action result that writes Data as XML by first serialising it to JSON with Json.NET. That JSON
 * is then converted into an XmlDocument under a root element named Data. Null Data writes nothing
 * and leaves the response untouched.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using System.Linq;
using System.Xml;

namespace API.Results
{
    public class XmlResult : ActionResult
    {

        public XmlResult(object data)
        {
            Data = data;
        }

        public object Data { get; set; }

        public object GetData
        {
            get { return Data; }
        }

        public override void ExecuteResult(ActionContext context)
        {
            if (Data != null)
            {
                var jsonData = JsonConvert.SerializeObject(Data);
                // For example, {"Id":1} becomes <Data><Id>1</Id></Data>.
                XmlDocument doc = JsonConvert.DeserializeXmlNode(jsonData, "Data");

                // Clear drops the status code and headers as well, so the caller's are put back.
                int statusCode = context.HttpContext.Response.StatusCode;
                // The headers are copied into a list because Clear empties the live collection.
                var headers = context.HttpContext.Response.Headers.ToList();
                context.HttpContext.Response.Clear();
                context.HttpContext.Response.StatusCode = statusCode;
                foreach (var header in headers) context.HttpContext.Response.Headers[header.Key] = header.Value;
                context.HttpContext.Response.ContentType = "text/xml";
                context.HttpContext.Response.WriteAsync(doc.OuterXml).GetAwaiter().GetResult();
            }
        }
    }
}
