/*
 * These tests post JSON to /mon/wmm and /mon/wmi on a Server and check the reply's successFlg,
 * count, rows or message. IClassFixture makes every test in the class share one Server instance.
 * HelperSetting is tested directly against lists of configuration lines.
 */
using Newtonsoft.Json.Linq;
using QuaraLin;
using System.IO;
using Xunit;

namespace BrameVo.Tests
{
    /// <summary>
    /// Against the stand-in's repository, stubs/wmi-repository.json.
    /// </summary>
    public class WmiTests : IClassFixture<Server>
    {
        readonly Server server;

        public WmiTests(Server server)
        {
            this.server = server;
        }

        [Fact]
        public void WmmAnswersTheRowsOfTheQuery()
        {
            var json = server.Post("/mon/wmm", new { CollectId = "c1", Wql = "SELECT * FROM Win32_OperatingSystem" }).Json;
            Assert.True((bool)json["successFlg"]);
            // In a wmm reply, count is a number and rows holds the result objects inline.
            Assert.Equal(1, (int)json["count"]);
            Assert.Equal("ASSIST-HOST", (string)json["rows"][0]["CSName"]);
        }

        [Fact]
        public void WmiSavesTheMatchingEventsUpToMaxRowCount()
        {
            // MaxRowCount = 1 caps the saved events at one, even if more rows match the WHERE
            // clause.
            var json = server.Post("/mon/wmi", new
            {
                CollectId = "c1", Wql = "SELECT * FROM Win32_NTLogEvent WHERE Logfile = 'System' AND EventCode > 7000", MaxRowCount = 1
            }).Json;
            Assert.True((bool)json["successFlg"]);
            // In a wmi reply, count is compared as the string "1". The rows are written to the
            // file at saveFilePath, one JSON object per line.
            Assert.Equal("1", (string)json["count"]);
            string[] lines = File.ReadAllLines((string)json["saveFilePath"]);
            JObject saved = JObject.Parse(lines[0]);
            Assert.Equal("System", (string)saved["Logfile"]);
            // Array-valued properties are saved as comma-joined strings.
            Assert.Equal("1,2,3", (string)saved["Data"]);
            Assert.Equal("Windows Update,running", (string)saved["InsertionStrings"]);
            Assert.Single(lines);
        }

        [Fact]
        public void WmiWithoutWqlAnswersItsError()
        {
            var json = server.Post("/mon/wmi", new { CollectId = "c1", Wql = "" }).Json;
            Assert.False((bool)json["successFlg"]);
            Assert.Equal("wql is required.", (string)json["message"]);
        }

        [Fact]
        public void WmmOfAnUnknownClassAnswersTheError()
        {
            var json = server.Post("/mon/wmm", new { CollectId = "c1", Wql = "SELECT * FROM Win32_NoSuchClass" }).Json;
            Assert.False((bool)json["successFlg"]);
            Assert.Equal("Invalid class", (string)json["message"]);
        }

        [Fact]
        public void OnlyWmiHelperZeroTurnsTheHelperOff()
        {
            // The commented-out line is skipped, and spaces around the equals sign are tolerated,
            // so wmi_helper = 0 turns the helper off.
            Assert.False(WmiQueryObject.HelperSetting(new[] { "# wmi_helper=1", "wmi_helper = 0" }));
            // With no lines at all, the helper stays on.
            Assert.True(WmiQueryObject.HelperSetting(new string[0]));
            Assert.True(WmiQueryObject.HelperSetting(new[] { "wmi_helper=off" }));
            // The key must match exactly, and any value other than 0, such as off, leaves the
            // helper on.
            Assert.True(WmiQueryObject.HelperSetting(new[] { "wmi_helpers=0" }));
        }
    }
}
