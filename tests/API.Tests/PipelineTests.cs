/*
 * Tests behaviour shared by all actions: the login check on tickets, identity tokens and cookies,
 * the Visibility filter, error bodies for exceptions and invalid models, and which requests are
 * written to RequestLogs. Most tests go through the running API of the shared fixture and then
 * count RequestLogs rows; the Visibility test instead calls the filter directly on a bare context.
 */
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Routing;
using Xunit;
using Dorrevio.Net.Services.Attributes;

namespace API.Tests
{
    [Collection("api")]
    public class PipelineTests
    {
        private readonly ApiFixture _api;

        public PipelineTests(ApiFixture api)
        {
            _api = api;
        }

        /// <summary>
        /// The leading % makes this a suffix match on the URL; note that LIKE also treats "_" as a
        /// wildcard.
        /// </summary>
        private int RequestLogs(string url, int status) =>
            _api.Sql<int>("SELECT COUNT(*) FROM RequestLogs WHERE Url LIKE @url AND ResponseStatusCode = @status", new { url = "%" + url, status });

        [Fact]
        public async Task LoginCheck_AdmitsTicketsAndIdentityTokens_AndLogsRefusals()
        {
            var (_, _, ticket) = await _api.OnlineAgent();
            // No restore report with this id is expected, so a request that passes the login check
            // ends at the action.
            const string url = "v1.0/restore/report/424242";

            Assert.Equal(HttpStatusCode.Unauthorized, (await _api.Send(HttpMethod.Get, url)).StatusCode);
            Assert.Equal(HttpStatusCode.Unauthorized, (await _api.Send(HttpMethod.Get, url, "not-a-token")).StatusCode);
            // Both refusals are logged, one with no token and one with a bad token.
            Assert.Equal(2, RequestLogs(url, 401));
            // A refused request stores the header value in Headers and the attribute that refused
            // it in LUB.
            Assert.Equal(1, _api.Sql<int>("SELECT COUNT(*) FROM RequestLogs WHERE Headers = 'not-a-token' AND LUB = 'RequiresValidLoginTicketAttribute'"));

            // Past the check, the action answers 403: there is no such report.
            Assert.Equal(HttpStatusCode.Forbidden, (await _api.Send(HttpMethod.Get, url, ticket)).StatusCode);
            // An identity token known for alice is admitted, as is the ticket given through the
            // CloudBackup cookie below, whose value is URL-encoded.
            Assert.Equal(HttpStatusCode.Forbidden, (await _api.Send(HttpMethod.Get, url, "alice-identity-token")).StatusCode);
            var cookie = new Dictionary<string, string> { ["Cookie"] = "CloudBackup=" + WebUtility.UrlEncode("RCBUAuthToken=" + ticket + "&Username=alice") };
            Assert.Equal(HttpStatusCode.Forbidden, (await _api.Send(HttpMethod.Get, url, headers: cookie)).StatusCode);
            // dave is known to identity but not to the database.
            Assert.Equal(HttpStatusCode.Unauthorized, (await _api.Send(HttpMethod.Get, url, "dave-identity-token")).StatusCode);
        }

        [Theory]
        [InlineData(APIScope.External, true)]
        [InlineData(APIScope.Internal, false)]
        public void Visibility_HidesEndpointsOfAnotherScope(APIScope scope, bool visible)
        {
            // A bare context with an empty action descriptor and route data: the filter can only
            // act on its scope.
            var context = new AuthorizationFilterContext(new ActionContext(new DefaultHttpContext(), new RouteData(), new ActionDescriptor()), new List<IFilterMetadata>());
            new Visibility(scope).OnAuthorization(context);
            // External leaves Result unset so the request goes on; Internal sets a 404, so the
            // endpoint looks absent.
            Assert.Equal(visible, context.Result == null);
            if (!visible) Assert.IsType<NotFoundResult>(context.Result);
        }

        [Fact]
        public async Task ExceptionInAction_Answers500WithJsonMessage()
        {
            var (_, _, token) = await _api.OnlineAgent();
            // "Explode" names no action value, so parsing it throws inside the action.
            var response = await _api.Send(HttpMethod.Post, "v1.0/restore/action-requested", token,
                form: new Dictionary<string, string> { ["Id"] = "1", ["Action"] = "Explode" });
            Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
            // The exception's own message, here that of Enum.Parse, is returned as the JSON
            // Message field.
            Assert.Contains("\"Message\":\"Requested value 'Explode' was not found.\"", await response.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task InvalidModel_Answers400WithValidationMessages()
        {
            // The registration body lacks its required fields, so model validation refuses it
            // before the action runs.
            var response = await _api.Send(HttpMethod.Post, "v1.0/agent/register", json: new { Username = "alice" });
            Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
            string body = await response.Content.ReadAsStringAsync();
            Assert.Contains("The request is invalid: ", body);
            Assert.Contains("The RSAPublicKey field is required.", body);
        }

        [Fact]
        public async Task RequestLogging_NearestAttributeDecides()
        {
            var (id, _, token) = await _api.OnlineAgent();
            await _api.Send(HttpMethod.Get, "v1.0/agent/events", token);
            await _api.Send(HttpMethod.Get, $"v1.0/agent/events/{id}", token);
            // Only the list route is logged; the per-agent route is not, though both answered 200.
            Assert.Equal(1, RequestLogs("/v1.0/agent/events", 200));
            Assert.Equal(0, RequestLogs($"/v1.0/agent/events/{id}", 200));
        }
    }
}
