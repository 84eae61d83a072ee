/*
 * Checks the service's SNMP routes against a real snmpd on a loopback UDP port, and TTLCache's
 * expiry on its own. SnmpAgent starts the agent once for the class and waits until it answers;
 * each test posts through Ask, which fills in the agent's address and port, and reads the returned
 * variables or error message.
 */
using Lextm.SharpSnmpLib;
using Lextm.SharpSnmpLib.Messaging;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace BrameVo.Tests
{
    /// <summary>
    /// Debian's snmpd on a free loopback port, from tests/BrameVo.Tests/snmpd.conf.
    /// </summary>
    public class SnmpAgent : IDisposable
    {
        readonly Process agent;

        public SnmpAgent()
        {
            Port = FreeUdpPort();
            string conf = Path.Combine(TestHome.Checkout, "tests", "BrameVo.Tests", "snmpd.conf");
            // exec replaces the shell with snmpd so Kill in Dispose reaches the agent itself; -f
            // keeps it in the foreground and -C skips the default configuration files so only the
            // given snmpd.conf applies.
            var start = new ProcessStartInfo("/bin/sh", string.Format(
                "-c \"exec /usr/sbin/snmpd -f -C -c '{0}' udp:127.0.0.1:{1} >/dev/null 2>&1\"", conf, Port)) { UseShellExecute = false };
            start.EnvironmentVariables["SNMP_PERSISTENT_DIR"] = Path.Combine(TestHome.Dir, "snmp");
            agent = Process.Start(start);
            var endpoint = new IPEndPoint(IPAddress.Loopback, Port);
            // Polls with a GET of sysUpTime until the agent answers; the result is not checked, so
            // a slow start shows up as failures in the tests themselves.
            TestHome.Within(10, () =>
            {
                try
                {
                    Messenger.Get(VersionCode.V2, endpoint, new OctetString("public"),
                        new List<Variable> { new Variable(new ObjectIdentifier("1.3.6.1.2.1.1.3.0")) }, 200);
                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
            });
        }

        public int Port { get; private set; }

        public static int FreeUdpPort()
        {
            // Port 0 lets the system pick an unused port; the socket closes on return, so the port
            // is only known free at that moment.
            using (var socket = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                return ((IPEndPoint)socket.Client.LocalEndPoint).Port;
            }
        }

        public void Dispose()
        {
            agent.Kill();
            agent.WaitForExit();
        }
    }

    public class SnmpTests : IClassFixture<Server>, IClassFixture<SnmpAgent>
    {
        const string SystemGroup = "1.3.6.1.2.1.1";
        readonly Server server;
        readonly SnmpAgent agent;

        public SnmpTests(Server server, SnmpAgent agent)
        {
            this.server = server;
            this.agent = agent;
        }

        Reply Ask(string route, string oid, int version = 2, int port = 0, long requestId = 1)
        {
            // A port of 0 means the agent's port.
            return server.Post("/mon/snmp/" + route, new
            {
                CollectId = "c1", IpAddress = "127.0.0.1", Port = port == 0 ? agent.Port : port,
                SnmpVersion = version, OidString = oid, Timeout = 1000, RequestId = requestId, TimeStamp = "t"
            });
        }

        static void AssertSystemGroupInOrder(Reply reply)
        {
            Assert.Equal(HttpStatusCode.OK, reply.Status);
            var ids = reply.Json["varBindings"].Select(v => (string)v["Id"]).ToList();
            Assert.True(ids.Count > 3);
            Assert.Equal(SystemGroup + ".1.0", ids[0]);
            Assert.All(ids, id => Assert.StartsWith(SystemGroup + ".", id));
            // In OID order: arc by arc, as numbers.
            Assert.Equal(ids.OrderBy(id => string.Join(".", id.Split('.').Select(arc => arc.PadLeft(10, '0'))), StringComparer.Ordinal), ids);
        }

        [Fact]
        public void GetAnswersTextAndTimeTicksInHundredths()
        {
            var descr = Ask("get", SystemGroup + ".1.0");
            Assert.Equal(HttpStatusCode.OK, descr.Status);
            Assert.StartsWith("Linux", (string)descr.Json["variable"]["Data"]);

            var uptime = (JObject)Ask("get", SystemGroup + ".3.0").Json["variable"];
            Assert.Equal(SystemGroup + ".3.0", (string)uptime["Id"]);
            // A tick is 100 ns, so dividing by 100000 gives hundredths of a second: 12.34 s is
            // 123400000 ticks, or 1234.
            Assert.Equal(TimeSpan.Parse((string)uptime["TimeSpan"]).Ticks / 100000, (long)uptime["Data"]);
        }

        [Fact]
        public void WalkAnswersTheSubtreeInOrder()
        {
            AssertSystemGroupInOrder(Ask("walk", SystemGroup));
        }

        [Fact]
        public void WalkgetOfAScalarFallsBackToTheGet()
        {
            var bindings = Ask("walkget", SystemGroup + ".3.0").Json["varBindings"];
            Assert.Equal(SystemGroup + ".3.0", (string)bindings.Single()["Id"]);
        }

        [Fact]
        public void GetwalkOfASubtreeWalksWhenTheGetFindsNoObject()
        {
            AssertSystemGroupInOrder(Ask("getwalk", SystemGroup));
        }

        [Fact]
        public void ErrorsAnswer500WithTheirCause()
        {
            // The agent answers a version 2 GET of an absent object with a NoSuchObject value,
            // which must still give a 500.
            var missing = Ask("get", SystemGroup + ".99.0");
            Assert.Equal(HttpStatusCode.InternalServerError, missing.Status);
            Assert.Equal("NoSuchObject", (string)missing.Json["message"]);

            // A version 1 agent reports the same absence as the noSuchName error-status instead.
            var v1 = Ask("get", SystemGroup + ".99.0", version: 1);
            Assert.Equal(HttpStatusCode.InternalServerError, v1.Status);
            Assert.Contains("noSuchName", (string)v1.Json["message"]);

            // Nothing listens on a fresh port, so the request times out; the unique request id
            // lets the log check show no line for walkget's get step.
            var silent = Ask("walkget", SystemGroup + ".3.0", port: SnmpAgent.FreeUdpPort(), requestId: 4242);
            Assert.Equal(HttpStatusCode.InternalServerError, silent.Status);
            Assert.StartsWith("Request timed out", (string)silent.Json["message"]);
            Assert.DoesNotContain("reqid=4242, cid = c1, snmp-walkget-get", TestHome.ReadLog());
        }

        [Fact]
        public void TtlCacheKeepsAnEntryForItsTtlAfterTheLastUpdate()
        {
            string value;
            // With a 1000 ms TTL the update at 600 ms restarts the clock: at 1200 ms the entry
            // lives (600 ms since update), at 1800 ms it is gone (1200 ms since).
            var cache = new TTLCache<string, string>(TimeSpan.FromMilliseconds(1000));
            cache.AddOrUpdate("k", "a");
            Thread.Sleep(600);
            cache.AddOrUpdate("k", "b");
            Thread.Sleep(600);
            Assert.True(cache.TryGetValue("k", out value));
            Assert.Equal("b", value);
            Thread.Sleep(600);
            Assert.False(cache.TryGetValue("k", out value));

            // A zero TTL expires an entry at once, so nothing added is ever found.
            var never = new TTLCache<string, string>(TimeSpan.Zero);
            never.AddOrUpdate("k", "a");
            Assert.False(never.TryGetValue("k", out value));
        }
    }
}
