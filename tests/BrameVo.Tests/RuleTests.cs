/*
 * Tests three helpers directly, without HTTP: the site properties that EnviromentUtil reads from
 * the home named by SA_KALLISTA_HOME, SimpleLogger under concurrent writers and at a change of
 * day, and Pinger with its text output. TestHome supplies the test directory and sets the lines of
 * the site file, so each test relies on what it configured.
 */
using GaldeVex;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Xunit;

namespace BrameVo.Tests
{
    public class RuleTests
    {
        [Fact]
        public void GetPropertiesReadsTheSiteFileAndKeepsItsValuesWhenItIsGone()
        {
            // A comment line is skipped, only the first = splits key from value (so key keeps
            // a=b), a repeated key keeps its last value 2, and a line without = is dropped.
            TestHome.Configure("# assist_max_history=1", "key=a=b", "dup=1", "dup=2", "no separator");
            var properties = EnviromentUtil.GetProperties();
            Assert.Equal("a=b", properties["key"]);
            Assert.Equal("2", properties["dup"]);
            Assert.DoesNotContain(properties.Keys, k => k.StartsWith("#") || k.StartsWith("no"));

            string home = Environment.GetEnvironmentVariable("SA_KALLISTA_HOME");
            // An empty home has no site file, and the last values must survive that; the finally
            // restores the home for later tests.
            Environment.SetEnvironmentVariable("SA_KALLISTA_HOME", Directory.CreateDirectory(Path.Combine(TestHome.Dir, "empty")).FullName);
            try
            {
                Assert.Equal("2", EnviromentUtil.GetProperties()["dup"]);
            }
            finally
            {
                Environment.SetEnvironmentVariable("SA_KALLISTA_HOME", home);
            }

            // A reload while a caller still reads its dictionary leaves that dictionary as it was.
            foreach (var pair in properties)
            {
                // If a reload refilled this same Dictionary, the foreach would throw
                // InvalidOperationException on its next step, so passing shows each reload builds
                // a new dictionary.
                TestHome.Configure("dup=3");
            }
            Assert.Equal("2", properties["dup"]);
            Assert.Equal("3", EnviromentUtil.GetProperties()["dup"]);
        }

        [Fact]
        public void SimpleLoggerKeepsEveryLineOfLoggersWritingAtOnceAndADayItCannotArchive()
        {
            string logs = Path.Combine(TestHome.Dir, "logs");
            string tag = Guid.NewGuid().ToString("N");
            // Four loggers write 200 tagged lines each per round, released together by the event,
            // so round n must count n × 800 tagged lines; a lost or merged line lowers the count.
            var loggers = new[] { new SimpleLogger(), new SimpleLogger(), new SimpleLogger(), new SimpleLogger() };
            string today = Path.Combine(logs, "assist." + DateTime.Now.ToString("yyyy_MM_dd") + ".log");
            for (int round = 1; round <= 5; round++)
            {
                var start = new ManualResetEventSlim();
                var threads = loggers.Select(logger => new Thread(() =>
                {
                    start.Wait();
                    for (int i = 0; i < 200; i++)
                    {
                        logger.Info(tag + " " + i);
                    }
                })).ToList();
                threads.ForEach(thread => thread.Start());
                start.Set();
                threads.ForEach(thread => thread.Join());
                Assert.Equal(round * 800, File.ReadLines(today).Count(line => line.Contains(tag)));
            }

            // The first write of a new day archives the last day's file; a failed archive keeps it.
            string yesterday = Path.Combine(logs, "assist." + DateTime.Now.AddDays(-1).ToString("yyyy_MM_dd") + ".log");
            File.WriteAllText(yesterday, "yesterday" + Environment.NewLine);
            // A directory at the archive's name makes archiving yesterday's file fail, so that
            // file must stay unchanged.
            Directory.CreateDirectory(yesterday + ".gz");
            // Setting the private logFilename to yesterday's name makes the next Info of
            // loggers[0] start the change of day.
            typeof(SimpleLogger).GetField("logFilename", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(loggers[0], yesterday);
            loggers[0].Info(tag + " today");
            Assert.Equal("yesterday" + Environment.NewLine, File.ReadAllText(yesterday));
            Assert.Contains(tag + " today", File.ReadAllText(today));
        }

        [Fact]
        public void PingerWritesStatisticsOrTheCauseOfAFailure()
        {
            string detail = Pinger.FormatDetail(Pinger.Ping("127.0.0.1", 1000, 2, 32));
            Assert.Contains("--- 127.0.0.1 ping statistics ---", detail);
            Assert.Contains("2 packets transmitted, 2 received, 0% packet loss", detail);

            // A payload over the 65500 bytes that an echo may carry reaches nothing.
            PingEntry failed = Pinger.Ping("127.0.0.1", 1000, 1, 70000);
            // A 70000-byte payload fails with a message, and FormatSimple puts the host before
            // that message.
            Assert.False(failed.SuccessFlg);
            Assert.NotEmpty(failed.Message);
            Assert.Equal("ping: 127.0.0.1: " + failed.Message, Pinger.FormatSimple(failed));
        }
    }
}
