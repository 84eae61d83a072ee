/*
 * Runs WQL queries against WMI on this machine or on a remote server and answers with a string.
 * Failures found here come back as JSON with result "false" and an error text rather than as
 * exceptions. Each public call either hands the whole request to Helper.HelperClient or runs it
 * in-process through a ManagementScope. UseHelper picks the helper only when the process-wide
 * switch is on, a server and user are set, the site config file does not turn it off, and the
 * helper yields a network identity. RunQuery gathers all rows into one reply, while Run streams
 * rows to a file as one JSON object per line.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml;

namespace QuaraLin
{
    public class WmiQueryObject
    {

        private const string ConnectFailedMessage = "Failed to connect to server.";

        private readonly string domain = null;
        private readonly string serverAddress = null;
        private readonly string username = null;
        private readonly string password = null;
        /// <summary>
        /// Seconds for the remote connection options. The first two constructors keep the default
        /// of 20, and only InitRemoteScope reads it.
        /// </summary>
        private readonly int timeoutSec = 20;

        /// <summary>
        /// Process-wide and shared by every instance. Being volatile, a change made on one thread
        /// is seen by calls on other threads without taking the lock.
        /// </summary>
        private static volatile bool helperEnabled = true;

        public static bool HelperEnabled
        {
            get { return helperEnabled; }
            set { helperEnabled = value; }
        }

        private const int SiteConfigRefreshMilliseconds = 10000;
        /// <summary>
        /// Stays false until the first check has finished. Until then callers wait for the lock, so
        /// none of them returns an unchecked default.
        /// </summary>
        private static volatile bool siteConfigChecked;
        /// <summary>
        /// Environment.TickCount of the last check. SiteConfigEnabled compares it by unsigned
        /// subtraction, so the 10-second window still holds when the counter wraps.
        /// </summary>
        private static int siteConfigCheckedTick;
        /// <summary>
        /// What File.GetLastWriteTimeUtc returns for a path that doesn't exist (file time zero). It
        /// lets a missing file be detected without a separate Exists call.
        /// </summary>
        private static readonly DateTime SiteConfigNotFound = DateTime.FromFileTimeUtc(0);
        private static readonly object siteConfigLock = new object();
        /// <summary>
        /// Write time of the config file last parsed; the file is read again only when this
        /// changes.
        /// </summary>
        private static DateTime siteConfigWrittenAt = DateTime.MinValue;
        private static volatile bool siteConfigEnabled = true;

        public WmiQueryObject()
        {
        }

        public WmiQueryObject(string domain, string serverAddress, string username, string password)
        {
            this.domain = domain;
            this.serverAddress = serverAddress;
            this.username = username;
            this.password = password;
        }

        public WmiQueryObject(string domain, string serverAddress, string username, string password, int timeout)
        {
            this.domain = domain;
            this.serverAddress = serverAddress;
            this.username = username;
            this.password = password;
            // The timeout is clamped to at least 10 seconds, so 5 becomes 10 and 30 stays 30.
            this.timeoutSec = Math.Max(10, timeout);
        }

        // https://docs.microsoft.com/en-us/windows/win32/wmisdk/wql-sample-queries

        /// <summary>
        /// 返却値 String
        /// </summary>
        public string RunQuery(string wql)
        {
            if (string.IsNullOrWhiteSpace(wql))
            {
                return ErrorResponse("wql is required.");
            }
            // Helper exceptions are folded into the same JSON error shape as in-process failures,
            // with the helper's message appended to the connect-failure text.
            if (UseHelper())
            {
                try
                {
                    return Helper.HelperClient.RunQuery(domain, serverAddress, username, password, wql);
                }
                catch (Exception ex)
                {
                    return ErrorResponse(HelperFailureMessage(ex));
                }
            }
            return ExecuteWithScope(scope =>
            {
                var query = new ObjectQuery(wql);
                return Query(scope, query);
            });
        }

        /// <summary>
        /// Arguments are checked in order, so a call missing both reports only saveFilePath.
        /// maxCount and watchDogTimeout pass unchanged to the helper or to QueryAndSave, where zero
        /// or less turns each limit off.
        /// </summary>
        public string Run(string saveFilePath, string wql, int maxCount, int watchDogTimeout)
        {
            if (string.IsNullOrWhiteSpace(saveFilePath))
            {
                return ErrorResponse("saveFilePath is required.");
            }
            if (string.IsNullOrWhiteSpace(wql))
            {
                return ErrorResponse("wql is required.");
            }
            if (UseHelper())
            {
                try
                {
                    return Helper.HelperClient.Run(
                        domain, serverAddress, username, password,
                        saveFilePath, wql, maxCount, watchDogTimeout);
                }
                catch (Exception ex)
                {
                    return ErrorResponse(HelperFailureMessage(ex));
                }
            }
            return ExecuteWithScope(scope =>
            {
                var query = new ObjectQuery(wql);
                return QueryAndSave(saveFilePath, scope, query, maxCount, watchDogTimeout);
            });
        }

        private bool UseHelper()
        {
            // The cheap field checks come first, so the site config file is consulted only for a
            // remote call with a user; local queries never use the helper. The credentials
            // TryNetworkIdentity returns are discarded, and only its success decides the route.
            if (!helperEnabled
                || string.IsNullOrEmpty(serverAddress)
                || string.IsNullOrEmpty(username))
            {
                return false;
            }
            if (!SiteConfigEnabled())
            {
                return false;
            }
            string credUser, credPass;
            if (!Helper.HelperClient.TryNetworkIdentity(domain, username, out credUser, out credPass))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Tells whether the site config allows the helper, reading the file at most once per 10
        /// seconds. After the first check, a thread that finds the lock busy doesn't wait and takes
        /// the last known value. Wrap example: a check at int.MaxValue - 1000 and a current tick of
        /// int.MinValue + 500 differ by 1501 as uint, still inside the window.
        /// </summary>
        private static bool SiteConfigEnabled()
        {
            var lockTaken = false;
            if (siteConfigChecked)
            {
                Monitor.TryEnter(siteConfigLock, ref lockTaken);
            }
            else
            {
                Monitor.Enter(siteConfigLock, ref lockTaken);
            }
            if (!lockTaken)
            {
                return siteConfigEnabled;
            }
            try
            {
                var tick = Environment.TickCount;
                if (siteConfigChecked && unchecked((uint)(tick - siteConfigCheckedTick)) < SiteConfigRefreshMilliseconds)
                {
                    return siteConfigEnabled;
                }
                // The tick is stored before the file is touched, so a failed read also waits a
                // full interval before the next try.
                siteConfigCheckedTick = tick;
                var path = Path.Combine(
                    SiteHomeDirectory(), "etc", "lorrilia-site.conf");
                var writtenAt = File.GetLastWriteTimeUtc(path);
                // A missing file means enabled. The stored write time is forgotten so that the
                // file is parsed again if it reappears.
                if (writtenAt == SiteConfigNotFound)
                {
                    siteConfigWrittenAt = DateTime.MinValue;
                    siteConfigEnabled = true;
                    return true;
                }
                if (writtenAt != siteConfigWrittenAt)
                {
                    siteConfigEnabled = HelperSetting(File.ReadAllLines(path, Encoding.UTF8));
                    siteConfigWrittenAt = writtenAt;
                }
            }
            catch (Exception)
            {
                // 前回の値を使う。
            }
            finally
            {
                // Set even after a failure, so later callers stop blocking and use the last value.
                // That value stays true unless a readable file said otherwise.
                siteConfigChecked = true;
                Monitor.Exit(siteConfigLock);
            }
            return siteConfigEnabled;
        }

        /// <summary>
        /// SA_KALLISTA_HOME と同じ場所（未設定なら BaseDirectory の親）
        /// </summary>
        private static string SiteHomeDirectory()
        {
            var home = Environment.GetEnvironmentVariable("SA_KALLISTA_HOME");
            return string.IsNullOrWhiteSpace(home)
                ? new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory).Parent.FullName
                : home.Trim();
        }

        /// <summary>
        /// lorrilia-site.conf の行から wmi_helper を読む（=/:/空白区切り、
        /// # や ! で始まるコメント）
        /// </summary>
        internal static bool HelperSetting(IEnumerable<string> lines)
        {
            // The last wmi_helper line wins, and the key match is case-sensitive. The helper is
            // off only when the value parses as an integer equal to zero. "wmi_helper = 0" and
            // "wmi_helper:0" give false. "wmi_helper=1", a bare "wmi_helper", "wmi_helper = off"
            // and "wmi_helper==0" all give true; in the last case one '=' is stripped, leaving
            // "=0".
            string value = null;
            foreach (var raw in lines)
            {
                var line = raw.Trim();
                if (line.Length == 0 || line[0] == '#' || line[0] == '!')
                {
                    continue;
                }
                // どれかの区切り文字で自分のキーが終わっていること（wmi_helpers 等を誤読しない）
                var end = line.IndexOfAny(new[] { '=', ':', ' ', '\t', '\f' });
                if (end < 0)
                {
                    end = line.Length;
                }
                if (line.Substring(0, end) != "wmi_helper")
                {
                    continue;
                }
                var rest = line.Substring(end).TrimStart();
                if (rest.Length > 0 && (rest[0] == '=' || rest[0] == ':'))
                {
                    rest = rest.Substring(1);
                }
                value = rest.Trim();
            }
            // キー未記載・値が壊れている場合は有効。
            int mode;
            return !int.TryParse(value, out mode) || mode != 0;
        }

        private static string HelperFailureMessage(Exception e)
        {
            return ConnectFailedMessage + " (helper: " + e.Message + ")";
        }

        /// <summary>
        /// result is the string "false", not a JSON boolean, matching the "true" strings written on
        /// success; JObject.ToString yields indented text.
        /// </summary>
        private static string ErrorResponse(string message)
        {
            var response = new JObject();
            response.Add("result", "false");
            response.Add("error", message);
            return response.ToString();
        }

        /// <summary>
        /// Builds and connects the scope, then lends it to action. A scope that connects without
        /// error yet reports not connected gives the connect-failure text. Any exception from
        /// connecting or from action becomes an error response, so callers get a string in every
        /// case.
        /// </summary>
        private string ExecuteWithScope(Func<ManagementScope, string> action)
        {
            ManagementScope scope = null;
            try
            {
                scope = InitScope();
                scope.Connect();
                if (!scope.IsConnected)
                {
                    return ErrorResponse(ConnectFailedMessage);
                }
                return action(scope);
            }
            catch (RuntimeWrappedException e)
            {
                return ErrorResponse(e.Message);
            }
            catch (System.Runtime.InteropServices.SEHException e)
            {
                return ErrorResponse(e.Message);
            }
            catch (Exception e)
            {
                return ErrorResponse(e.Message);
            }
            finally
            {
                scope = null;
            }
        }

        private ManagementScope InitScope()
        {
            // This uses the same emptiness test as UseHelper. Without a server or a user, the
            // domain and password are ignored and the local namespace is used.
            if (string.IsNullOrEmpty(serverAddress) || string.IsNullOrEmpty(username))
            {
                return InitLocalScope();
            }
            return InitRemoteScope();
        }

        private ManagementScope InitLocalScope()
        {
            return new ManagementScope("\\\\.\\ROOT\\cimv2");
        }

        private ManagementScope InitRemoteScope()
        {
            // Impersonate lets the server act with the given account, PacketPrivacy encrypts the
            // traffic, and EnablePrivileges enables the caller's privileges. The ntlmdomain
            // authority selects NTLM authentication in the given domain.
            var option = new ConnectionOptions();
            option.Impersonation = ImpersonationLevel.Impersonate;
            option.Authentication = AuthenticationLevel.PacketPrivacy;
            option.EnablePrivileges = true;
            option.Username = this.username;
            option.Password = this.password;
            option.Authority = string.Format("ntlmdomain:{0}", this.domain);
            option.Timeout = new TimeSpan(0, 0, timeoutSec);
            var path = string.Format(@"\\{0}\ROOT\CIMV2", this.serverAddress);
            return new ManagementScope(path, option);
        }

        /// <summary>
        /// 呼出し側のクエリ方式を維持します。
        /// </summary>
        private string QueryAndSave(string saveFilePath, ManagementScope scope, ObjectQuery query, int maxCount)
        {
            // Passing -1 turns the watchdog off, because QueryAndSave checks it only when it is
            // positive.
            return QueryAndSave(saveFilePath, scope, query, maxCount, -1);
        }

        /// <summary>
        /// Overwrites saveFilePath with one compact JSON object per row, in UTF-8 without a byte
        /// order mark, and returns a JSON summary with the row count. Each row is read through a
        /// fixed set of property names, so the query must return objects that carry all of them.
        /// </summary>
        private string QueryAndSave(string saveFilePath, ManagementScope scope, ObjectQuery query, int maxCount, int watchDogTimeout)
        {
            var startTime = System.DateTime.Now;
            var response = new JObject();
            var count = 0L;
            try
            {
                // Forward-only, return-immediately enumeration lets rows be written as they arrive
                // instead of first being collected and cached.
                EnumerationOptions options = new EnumerationOptions();
                options.Rewindable = false;
                options.ReturnImmediately = true;
                // The file is opened before the query runs, so a query that fails at once leaves
                // an empty file, which the catch below removes.
                using (var writer = new StreamWriter(saveFilePath, false, new UTF8Encoding(false)))
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query, options))
                using (ManagementObjectCollection rows = searcher.Get())
                {
                    foreach (ManagementObject row in rows.OfType<ManagementObject>())
                    using (ManagementObject mo = row)
                    {
                        count += 1;
                        // 출력데이터 편집
                        var data = row["Data"] is byte[] ? string.Join(",", (((byte[])(row["Data"])).Select((p) => { return p.ToString(); })).ToArray()) : string.Concat(row["Data"]);
                        // As with Data above, arrays are comma-joined. Data's byte array becomes
                        // decimal values, so {1, 255} gives "1,255". Any other value goes through
                        // string.Concat, which yields an empty string for null.
                        var insertionStrings = row["InsertionStrings"] is string[] ? string.Join(",", (((string[])(row["InsertionStrings"])).Select((p) => { return p.ToString(); })).ToArray()) : string.Concat(row["InsertionStrings"]);
                        Dictionary<string, string> colDic = new Dictionary<string, string> {
                            { "Category", string.Concat(row["Category"]) },
                            { "CategoryString", string.Concat(row["CategoryString"]) },
                            { "ComputerName", string.Concat(row["ComputerName"]) },
                            { "Data", data },
                            { "EventCode", string.Concat(row["EventCode"]) },
                            { "EventIdentifier", string.Concat(row["EventIdentifier"]) },
                            { "EventType", string.Concat(row["EventType"]) },
                            { "InsertionStrings", insertionStrings },
                            { "Logfile", string.Concat(row["Logfile"]) },
                            { "Message", string.Concat(row["Message"]) },
                            { "RecordNumber", string.Concat(row["RecordNumber"]) },
                            { "SourceName", string.Concat(row["SourceName"]) },
                            { "TimeGenerated", string.Concat(row["TimeGenerated"]) },
                            { "TimeWritten", string.Concat(row["TimeWritten"]) },
                            { "Type", string.Concat(row["Type"]) },
                            { "User", string.Concat(row["User"]) }
                        };
                        // ファイル保存処理
                        writer.WriteLine(JsonConvert.SerializeObject(colDic, Newtonsoft.Json.Formatting.None));
 
                        // maxCountに到達した場合は処理を中断する
                        if (maxCount > 0 && count >= maxCount)
                        {
                            // The limit is tested after the row is written, so maxCount 5 writes
                            // exactly five lines.
                            break;
                        }
                        // watchDogに到達した場合は処理を中断する
                        if (watchDogTimeout > 0 && (System.DateTime.Now - startTime).TotalMilliseconds >= watchDogTimeout)
                        {
                            // Time is counted in milliseconds from the start of the method, query
                            // setup included, and is tested only between rows, so a slow row can
                            // overshoot it. Either break still ends in a successful response.
                            break;
                        }
                    }
                }
                response.Add("result", "true");
                response.Add("error", "");
                response.Add("count", count);
            }
            catch (Exception e)
            {
                response.Add("result", "false");
                response.Add("error", e.Message);
                response.Add("count", count);
                // A partial file is kept once rows were written, and only a file with no rows is
                // deleted. A failing delete is ignored so that the error response is still
                // returned.
                if (count == 0 && File.Exists(saveFilePath))
                {
                    try
                    {
                        File.Delete(saveFilePath);
                    }
                    catch (IOException)
                    {
                    }
                }
            }
            return response.ToString();
        }

        /// <summary>
        /// 呼出し側のクエリ方式を維持し、結果は row 単位の JSON 文字列を rows に並べます。
        /// </summary>
        private string Query(ManagementScope scope, ObjectQuery query)
        {
            // Holds every row in memory, each as a flat object of strings under rows, together
            // with their count. On failure the response carries only result and error.
            JObject response = new JObject();
            try
            {
                using (var searcher = new ManagementObjectSearcher(scope, query))
                using (ManagementObjectCollection rows = searcher.Get())
                {
                    JArray rowList = new JArray();
                    foreach (var row in rows.OfType<ManagementObject>())
                    {
                        using (var mo = row)
                        {
                            rowList.Add(GetProperties(row));
                        }
                    }
                    response.Add("result", "true");
                    response.Add("error", "");
                    response.Add("rows", rowList);
                    response.Add("count", rowList.Count);
                }
            }
            catch (Exception e)
            {
                response.Add("result", "false");
                response.Add("error", e.Message);
            }
            return response.ToString();
        }

        /// <summary>
        /// Each property becomes a string under its own name. Arrays are comma-joined only when
        /// they are string arrays, so {"a","b"} gives "a,b"; other array types and null arrays
        /// become empty strings, as do null scalars.
        /// </summary>
        private static JObject GetProperties(ManagementObject row)
        {
            JObject data = new JObject();
            foreach (PropertyData prop in row.Properties)
            {
                if (prop.IsArray)
                {
                    data.Add(prop.Name, (prop.Value as string[]) != null ? string.Join(",", (string[])prop.Value) : "");
                }
                else
                {
                    data.Add(prop.Name, prop.Value != null ? prop.Value.ToString() : string.Empty);
                }
            }
            return data;
        }
    }
}
