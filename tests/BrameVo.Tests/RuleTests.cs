using GaldeVex;
using System;
using System.IO;
using Xunit;

namespace BrameVo.Tests
{
    public class RuleTests
    {
        [Fact]
        public void GetPropertiesReadsTheSiteFileAndKeepsItsValuesWhenItIsGone()
        {
            TestHome.Configure("# assist_max_history=1", "key=a=b", "dup=1", "dup=2", "no separator");
            var properties = EnviromentUtil.GetProperties();
            Assert.Equal("a=b", properties["key"]);
            Assert.Equal("2", properties["dup"]);
            Assert.DoesNotContain(properties.Keys, k => k.StartsWith("#") || k.StartsWith("no"));

            string home = Environment.GetEnvironmentVariable("SA_KALLISTA_HOME");
            Environment.SetEnvironmentVariable("SA_KALLISTA_HOME", Directory.CreateDirectory(Path.Combine(TestHome.Dir, "empty")).FullName);
            try
            {
                Assert.Equal("2", EnviromentUtil.GetProperties()["dup"]);
            }
            finally
            {
                Environment.SetEnvironmentVariable("SA_KALLISTA_HOME", home);
            }
        }

        [Fact]
        public void PingerWritesStatisticsOrTheCauseOfAFailure()
        {
            string detail = Pinger.FormatDetail(Pinger.Ping("127.0.0.1", 1000, 2, 32));
            Assert.Contains("--- 127.0.0.1 ping statistics ---", detail);
            Assert.Contains("2 packets transmitted, 2 received, 0% packet loss", detail);

            // A payload over the 65500 bytes that an echo may carry reaches nothing.
            PingEntry failed = Pinger.Ping("127.0.0.1", 1000, 1, 70000);
            Assert.False(failed.SuccessFlg);
            Assert.NotEmpty(failed.Message);
            Assert.Equal("ping: 127.0.0.1: " + failed.Message, Pinger.FormatSimple(failed));
        }
    }
}
