using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;

namespace api.Results
{
    /// <summary>Writes Data as JSON with Newtonsoft.Json, which has no size limit on the output.</summary>
    public class LargeJsonResult : ActionResult
    {
        public object Data { get; set; }

        public LargeJsonResult(object data)
        {
            Data = data;
        }

        public override void ExecuteResult(ActionContext context)
        {
            context.HttpContext.Response.WriteAsync(JsonConvert.SerializeObject(Data)).GetAwaiter().GetResult();
        }
    }
}
