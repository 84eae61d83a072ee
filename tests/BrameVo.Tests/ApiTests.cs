/*
 * Drives the service's HTTP routes through the shared Server fixture and checks the status and
 * JSON of each answer: the health check, ping and traceroute against loopback, each paired with
 * one input that must be refused.
 */
using System.Linq;
using System.Net;
using Xunit;

namespace BrameVo.Tests
{
    /// <summary>
    /// IClassFixture makes xUnit build one Server for the whole class and hand it to the
    /// constructor, so these tests share one running service.
    /// </summary>
    public class ApiTests : IClassFixture<Server>
    {
        readonly Server server;

        public ApiTests(Server server)
        {
            this.server = server;
        }

        [Fact]
        public void HealthAnswersAndAnyOtherPathIsNotFound()
        {
            var alive = server.Get("/health/alive");
            Assert.Equal(HttpStatusCode.OK, alive.Status);
            Assert.True((bool)alive.Json["successFlg"]);

            // Only the exact path answers: the same route with a trailing slash gets a plain-text
            // 404, not JSON.
            var other = server.Get("/health/alive/");
            Assert.Equal(HttpStatusCode.NotFound, other.Status);
            Assert.Equal("Not Found", other.Body);
        }

        [Fact]
        public void PingAnswersEachEchoAndRefusesABodyThatIsNotJson()
        {
            var reply = server.Post("/mon/ping", new { CollectId = "c1", Host = "127.0.0.1", Timeout = 1000, PingCount = 3, PacketSize = 32 });
            Assert.Equal(HttpStatusCode.OK, reply.Status);
            Assert.True((bool)reply.Json["successFlg"]);
            Assert.Equal(3, (int)reply.Json["sentCount"]);
            Assert.Equal(3, reply.Json["replyList"].Count());

            // A body that is not JSON must still get a JSON answer, a 500 with successFlg false.
            var broken = server.Post("/mon/ping", "not json");
            Assert.Equal(HttpStatusCode.InternalServerError, broken.Status);
            Assert.False((bool)broken.Json["successFlg"]);
        }

        [Fact]
        public void TraceReachesLoopbackAndRefusesATimeoutOfZero()
        {
            var reply = server.Post("/mon/trace", new { Host = "127.0.0.1", Timeout = 1, MaxHop = 5 });
            Assert.Equal(HttpStatusCode.OK, reply.Status);
            string trace = (string)reply.Json["traceResponse"];
            Assert.StartsWith("Traceroute to 127.0.0.1, 5 hops max", trace);
            Assert.Contains("1: ", trace);
            Assert.Contains("127.0.0.1 Success", trace);

            // A timeout of 0 is refused with a 500 whose message states the rule, not with an
            // empty trace.
            var zero = server.Post("/mon/trace", new { Host = "127.0.0.1", Timeout = 0, MaxHop = 5 });
            Assert.Equal(HttpStatusCode.InternalServerError, zero.Status);
            Assert.Equal("Timeout value must be higher than 0.", (string)zero.Json["message"]);
        }
    }
}
