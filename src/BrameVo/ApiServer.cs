/*
 * Runs a local HTTP agent that answers ping, traceroute, WMI, SNMP and health-check requests as
 * JSON, and periodically checks a Windows service and starts it when it is stopped. ServerInit
 * reads the properties, sets the SNMP text encoding and NLog, opens an HttpListener on localhost,
 * starts the HandleRequests accept thread and arms the watcher timer. HandleRequests queues each
 * HttpListenerContext to the thread pool, where HandleContext picks a handler by exact URL path.
 * Each handler parses the JSON POST body, calls Pinger, QuaraLin.WmiQueryObject or Snmp, and
 * writes one JSON object holding successFlg and message, with status 500 on failure. The static
 * isRun flag is shared between Stop and the pool workers, and Stop relies on ServerInit having
 * created the listener and its thread.
 */
using GaldeVex;
using Lextm.SharpSnmpLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.ServiceProcess;

namespace BrameVo
{
    /// <summary>
    /// Each instance owns one listener, its accept thread and the watcher timer. The logger and
    /// isRun are static because the request handlers are static methods running on pool threads,
    /// and those handlers touch no instance state at all.
    /// </summary>
    class ApiServer
    {
        /// <summary>
        /// Name of the Windows service that lorriliaWatchProc checks on each enabled tick. If no
        /// service by this name exists, reading ServiceController.Status throws
        /// InvalidOperationException, and the tick's catch logs it as a WatchProc failure.
        /// </summary>
        const string LORRILIA_SERVICE_NAME   
                                    = "IxdeVanCollectorService";
        /// <summary>
        /// Defaults are kept as strings so that a fallback takes the same path as a value read from
        /// the properties: the port is pasted straight into the URL prefix, and the history count
        /// goes through int.Parse in initNLogger.
        /// </summary>
        const string LISTEN_PORT    = "64000";
        const string MAX_LOG_HISTORY
                                    = "8";

        /// <summary>
        /// HandleContext compares these routes with Url.AbsolutePath exactly and case-sensitively.
        /// A trailing slash such as /mon/ping/ or upper case such as /MON/PING falls through to the
        /// 404 branch, while a query string is not part of AbsolutePath and does not affect
        /// matching.
        /// </summary>
        const string MON_PING_REQUEST       = "/mon/ping";
        const string MON_TRACE_REQUEST      = "/mon/trace";
        const string MON_SNMP_GET_REQUEST   = "/mon/snmp/get";
        const string MON_SNMP_WALK_REQUEST  = "/mon/snmp/walk";
        /// <summary>
        /// walkget runs a walk and, unless the walk failed by timing out, retries with a single
        /// get. getwalk hands the whole request to Snmp.SnmpgetOnErrorWalk and only reports its
        /// outcome.
        /// </summary>
        const string MON_SNMP_WALK_ON_ERROR_GET_REQUEST 
                                            = "/mon/snmp/walkget";
        const string MON_SNMP_GET_ON_ERROR_WALK_REQUEST
                                            = "/mon/snmp/getwalk";
        /// <summary>
        /// Both WMI routes take the same WmiEventRequest body. /mon/wmi passes a temp file path to
        /// WmiQueryObject.Run and replies with that path and a count. /mon/wmm replies with the
        /// object returned by RunQuery.
        /// </summary>
        const string MON_WMI_EVT_REQUEST    = "/mon/wmi";
        const string MON_WMI_QRY_REQUEST    = "/mon/wmm";

        /// <summary>
        /// The health route reads no body, so it answers the same way for any HTTP method.
        /// </summary>
        const string HEALTH_CHECK_REQUEST   = "/health/alive";

        /// <summary>
        /// 300000 ms is five minutes. It is used only when assist_lorrilia_watch_intv is absent.
        /// </summary>
        static int      LORRILIA_WATCH_INTERVAL
                            = 300000;
        /// <summary>
        /// Static so that the static handlers can log. Its targets come from the configuration that
        /// initNLogger installs, which replaces the whole NLog configuration for every logger in
        /// the process.
        /// </summary>
        static Logger   Log = LogManager
                                .GetCurrentClassLogger();
        /// <summary>
        /// Set true in ServerInit and false in Stop. HandleContext reads it when a queued item
        /// starts to run, so a context dequeued after Stop returns without any response being
        /// written.
        /// </summary>
        static bool     isRun = false;

        /// <summary>
        /// Created only when it is still null, so a repeated ServerInit keeps the first listener.
        /// Stop stops it and then closes it.
        /// </summary>
        HttpListener    httpListener = null;
        /// <summary>
        /// Runs HandleRequests. Stop joins this thread after stopping the listener, which unblocks
        /// GetContext.
        /// </summary>
        Thread          listenerThread = null;
        /// <summary>
        /// Calls lorriliaWatchProc on a thread-pool thread. Each tick resets the timer's period
        /// from freshly read properties.
        /// </summary>
        System.Threading.Timer lorriliaWatcherTimer = null;

        /// <summary>
        /// Replaces NLog's configuration with a daily-archived UTF-8 file at
        /// &lt;home&gt;/logs/assist.log plus a colored console target, both receiving Debug through
        /// Fatal. Any failure, such as a non-numeric assist_max_history, is printed to the console.
        /// Because the parse runs before the assignment, the previous NLog configuration stays in
        /// effect in that case.
        /// </summary>
        void initNLogger(Dictionary<string, string> properties)
        {
            try
            {
                String sMaxLogHistory = "";

                // out of config, default = 8
                if (!properties.TryGetValue("assist_max_history", out sMaxLogHistory))
                {
                    sMaxLogHistory = MAX_LOG_HISTORY;
                }
                // The nested Path.Combine calls build home, logs and assist.log with the platform
                // separator. CreateDirs lets NLog create the logs folder on its first write.
                String logPath = Path.Combine(Path.Combine(EnviromentUtil.GetHomeDirectory(), "logs"), "assist.log");
                var conf = new NLog.Config.LoggingConfiguration();

                var logfile = new NLog.Targets.FileTarget("logfile") { FileName = logPath };
                // Archives older than this many days are deleted, so the default "8" keeps about
                // eight daily archives. int.Parse throws FormatException on a non-number, and the
                // catch below reports it on the console.
                logfile.MaxArchiveDays = int.Parse(sMaxLogHistory);
                logfile.Encoding = System.Text.Encoding.UTF8;
                logfile.CreateDirs = true;
                // Rolls the file once a day and names each archive with a yyyy-MM-dd date, and
                // those archives are compressed. ArchiveOldFileOnStartup false means a restart
                // keeps appending to the current file instead of archiving it.
                logfile.ArchiveEvery = NLog.Targets.FileArchivePeriod.Day;
                logfile.ArchiveNumbering = NLog.Targets.ArchiveNumberingMode.Date;
                logfile.ArchiveDateFormat = "yyyy-MM-dd";
                logfile.EnableArchiveFileCompression = true;
                logfile.ArchiveOldFileOnStartup = false;
                // Keeping the file open avoids reopening it for each of the many log lines written
                // per request, from many pool threads at once.
                logfile.KeepFileOpen = true;
                logfile.Layout = "${longdate} | ${level:uppercase=true:padding=-5} | ${message}";
                var logconsole = new NLog.Targets.ColoredConsoleTarget("logconsole");
                logconsole.Layout = "${longdate} | ${level:uppercase=true:padding=-5} | ${message}";
                // The pattern "*" matches every logger name, so this class's static Log and any
                // other class logger reach both the file and the console.
                conf.AddRule(NLog.LogLevel.Debug, NLog.LogLevel.Fatal, logfile, "*");
                conf.AddRule(NLog.LogLevel.Debug, NLog.LogLevel.Fatal, logconsole, "*");

                // Assigning Configuration applies the targets at once, so the Info line that
                // follows is the first one that can reach assist.log.
                NLog.LogManager.Configuration = conf;
                Log.Info("Logging to a file");
            }
            catch (Exception e)
            {
                // Logging may not be configured at this point, so the failure goes to standard
                // output instead of the logger.
                Console.WriteLine(e.StackTrace);
                Console.WriteLine(e.Message);
            }
        }

        void initSnmpDefaultEncoding()
        {
            // OctetString.DefaultEncoding is a process-wide static in SharpSnmpLib. It decides how
            // every SNMP octet string becomes text in all handlers, including the Data strings in
            // the JSON replies, so it is set before the listener starts.
            OctetString.DefaultEncoding = Encoding.Default;
        }

        /// <summary>
        /// Reads the properties once for the port. The port and thread-pool settings therefore
        /// change only on restart, while the watcher re-reads its own settings on every tick. A
        /// second call keeps an existing listener, but it still reconfigures logging and the SNMP
        /// encoding.
        /// </summary>
        public void ServerInit()
        {
            // Set before the listener opens so that the first dispatched request is not dropped by
            // the isRun check in HandleContext.
            isRun = true;

            Dictionary<string, string> properties 
                                        = EnviromentUtil.GetProperties();
            
            // The encoding and logging are set up before any request can arrive, so no handler
            // runs with library defaults and no early log line is lost.
            initSnmpDefaultEncoding();

            initNLogger(properties);

            if (httpListener == null)
            {
                //
                // assist_svc_port 미설정이면 default = 64000
                //
                String sServerPort = "";
                if (!properties.TryGetValue("assist_svc_port", out sServerPort))
                {
                    sServerPort = LISTEN_PORT;
                }
                // if ~/conf/assist.properties changed, must restart Lorrilia-Assist

                String sHomeDir = EnviromentUtil.GetHomeDirectory();
                Log.Info("HOME_DIR = " + sHomeDir);
                string sPrefixes = "http://localhost:" + sServerPort + "/";

                try
                {
                    Log.Info("Listening To : " + sPrefixes);
                    httpListener = new HttpListener();
                    httpListener.Prefixes.Add(sPrefixes);
                    // Start throws, for example, when the prefix is already taken. The catch below
                    // then logs a start failure, and neither the accept thread nor the timer is
                    // created.
                    httpListener.Start();

                    // A dedicated thread is used because GetContext blocks until a request arrives
                    // or the listener stops.
                    listenerThread = new Thread(HandleRequests);
                    listenerThread.Start();

                    // A non-numeric interval throws here, after the accept thread is already
                    // running. The catch logs it, requests are still served, and no watcher timer
                    // exists.
                    int watcherInterval = getLorriliaWatchInterval(properties);
                    Log.Info(string.Format("Lorrilia watcher interval = {0}(ms)", watcherInterval));

                    // The due time and the period are both the interval, so the first service
                    // check comes one full interval after start, not immediately. With the
                    // defaults that is 300000 ms.
                    lorriliaWatcherTimer = new System.Threading.Timer(this.lorriliaWatchProc, null, watcherInterval, watcherInterval);
                }
                catch (Exception e)
                {
                    Log.Error(e.StackTrace);
                    Log.Error(string.Format("BrameVo start failed. {0}", e.Message));
                }
            }
        }

        /// <summary>
        /// Only the exact text "1" enables the watcher. An absent key, "true", " 1" or any other
        /// value leaves it disabled.
        /// </summary>
        bool  getLorriliaWatchEnable(Dictionary<string, string> properties)
        {
            string enable = "0";
            // TryGetValue sets enable to null when the key is missing. The assignment inside
            // restores "0" so that the Equals call below has a string to work on.
            if (!properties.TryGetValue("assist_lorrilia_watch_enable", out enable))
            {
                enable = "0";
            }

            if (enable.Equals("1"))
            {
                return true;
            }

            return false;
        }
        /// <summary>
        /// The property is given in seconds and returned in milliseconds. For example, "60" gives
        /// 60000, and an absent key gives LORRILIA_WATCH_INTERVAL. A non-number throws
        /// FormatException to the caller, which is ServerInit's catch or the tick's catch.
        /// </summary>
        int getLorriliaWatchInterval(Dictionary<string, string> properties)
        {
            int lorriliaWatchInterval = LORRILIA_WATCH_INTERVAL;

            string sLorriliaWatchInterval = "";
            if (!properties.TryGetValue("assist_lorrilia_watch_intv", out sLorriliaWatchInterval))
            {
                // default is 5 minutes
                lorriliaWatchInterval = LORRILIA_WATCH_INTERVAL;
            }
            else
            {
                // The multiplication is unchecked by default, so 2147484 seconds or more wraps to
                // a negative int. Timer rejects a negative value other than -1.
                lorriliaWatchInterval = int.Parse(sLorriliaWatchInterval) * 1000;
            }

            return lorriliaWatchInterval;
        }
        /// <summary>
        /// Runs on a pool thread for each tick. It re-reads the properties so that edits to the
        /// interval or the enable flag take effect from the next tick without a restart. The timer
        /// keeps firing while the watcher is disabled, which is how a later switch to "1" is
        /// noticed.
        /// </summary>
        void lorriliaWatchProc(object state)
        {
            try
            {
                Dictionary<string, string> properties
                                        = EnviromentUtil.GetProperties();
                int watcherInterval = getLorriliaWatchInterval(properties);
                bool enable = getLorriliaWatchEnable(properties);

                Log.Info(string.Format("Lorrilia watcher interval = {0}(ms)", watcherInterval));
                // Change restarts the countdown from now with the new value. For example, editing
                // the interval from 300 to 60 makes the next tick come 60000 ms after this one.
                lorriliaWatcherTimer.Change(watcherInterval, watcherInterval);

                if (enable == false)
                {
                    Log.Info("Lorrilia watcher disabled");
                    return;
                }
                Log.Info("Lorrilia Watcher Invoked");

                // Disposed at the end of each tick, so no handle outlives its check.
                using (ServiceController sc = new ServiceController(LORRILIA_SERVICE_NAME))
                {
                    // Only Running and Stopped are acted on. A service that is starting, stopping
                    // or paused is left alone until a later tick finds it in one of those two
                    // states.
                    if(sc.Status == ServiceControllerStatus.Running)
                    {
                        Log.Info("Lorrilia Service is running.");
                    }
                    else if (sc.Status == ServiceControllerStatus.Stopped)
                    {
                        Log.Info("Lorrilia Service Start.");
                        // Starting a service needs the right to control it. A refusal throws, and
                        // the catch below logs it as a WatchProc failure.
                        sc.Start();

                        Log.Info("Lorrilia Service WaitForRunning.");
                        // WaitForStatus has no timeout here, so this pool thread blocks until the
                        // service reports Running. Timer ticks are not serialized, so a later tick
                        // can run on another pool thread in the meantime.
                        sc.WaitForStatus(ServiceControllerStatus.Running);

                        Log.Info("Lorrilia Service Start Complete.");
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error("WatchProc failed. err=" + e.Message);
            }
        }

        /// <summary>
        /// The order matters. First the timer is disabled. Stopping the listener then makes the
        /// blocked GetContext throw, so HandleRequests leaves its loop. Join waits for that thread
        /// to end, and only after that does Close release the listener. httpListener and
        /// listenerThread must both have been created by ServerInit.
        /// </summary>
        public void Stop()
        {
            Log.Info("Stop called.");

            // Cleared first, so any queued work item that starts from now on returns at once.
            isRun = false;

            if (lorriliaWatcherTimer != null)
            {
                // -1 is Timeout.Infinite for both the due time and the period, which stops further
                // ticks without disposing the timer. A tick that is already running is not
                // interrupted.
                lorriliaWatcherTimer.Change(-1, -1);
            }

            httpListener.Stop();
            listenerThread.Join();
            httpListener.Close();
        }

        /// <summary>
        /// The accept loop, run on listenerThread. It sizes the process-wide thread pool, then
        /// blocks in GetContext and queues each context to HandleContext. This way a slow SNMP walk
        /// or WMI query holds a pool thread but does not delay accepting the next request.
        /// </summary>
        void HandleRequests()
        {
            // Defaults of 10 for the minimum and 100 for the maximum, used for both worker and I/O
            // threads. ThreadPool limits apply to the whole process, so they also bound the
            // watcher timer's callbacks.
            int minThreadPool = 10;
            int maxThreadPool = 100;

            Dictionary<string, string> properties
                                        = EnviromentUtil.GetProperties();
            // read configuration
            String sThreadNum = "";
            if (properties.TryGetValue("monitor_thread", out sThreadNum))
            {
                // monitor_thread replaces only the maximum. The minimum stays 10.
                maxThreadPool = int.Parse(sThreadNum);
            }

            // Set the Min/Max number of worker threads.  
            if (ThreadPool.SetMinThreads(minThreadPool, minThreadPool))
            {
                if (ThreadPool.SetMaxThreads(maxThreadPool, maxThreadPool))
                {
                    // IsListening turns false once Stop runs. The blocked GetContext then throws
                    // HttpListenerException, which is caught below, and the next check of this
                    // condition ends the loop.
                    while (httpListener.IsListening)
                    {
                        try
                        {
                            // get HttpListenerContext from HttpListener 
                            HttpListenerContext context = httpListener.GetContext();

                            // dispatching to thread pool 
                            ThreadPool.QueueUserWorkItem(new WaitCallback(HandleContext), context);
                        }
                        catch (HttpListenerException e)
                        {
                            // Logged at Info rather than Error because this exception is how Stop
                            // normally wakes the loop.
                            Log.Info(string.Format("exception = {0}, message = {1}",
                                                "HttpListenerException", e.Message));
                        }
                        catch (Exception e)
                        {
                            Log.Error(string.Format("exception = {0}, message = {1}",
                                                e.Source.ToString(), e.Message));
                        }
                    }
                }
            }

            Log.Info(string.Format("HandleRequest closed. httpListener.IsListening={0}",
                                    httpListener.IsListening));
        }

        /// <summary>
        /// Entry point for each queued request on a pool thread. Only ping also requires POST. The
        /// other handlers that read a body fail with 500 for a non-POST request, because
        /// GetJsonParameter then returns null. Each handler owns the response and disposes it.
        /// </summary>
        static void HandleContext(object o)
        {
            try
            {
                if (isRun == false)
                    return;

                var context = o as HttpListenerContext;

                String rawUrl = context.Request.Url.AbsolutePath;

                String reqMethod = context.Request.HttpMethod;

                Log.Info(string.Format("accepted => method = {0}, rawurl = {1}", 
                                reqMethod, rawUrl));

                // The method check applies only here. GET /mon/ping matches none of the later path
                // tests either, so it ends in the 404 branch.
                if (reqMethod.Equals("POST") && rawUrl.Equals(MON_PING_REQUEST))
                {
                    ProcessPingRequest(context);
                }
                else if (rawUrl.Equals(MON_TRACE_REQUEST))
                {
                    ProcessTraceRequest(context);
                }
                else if (rawUrl.Equals(MON_WMI_EVT_REQUEST))
                {
                    ProcessWmiEventRequest(context);
                }
                else if (rawUrl.Equals(MON_WMI_QRY_REQUEST))
                {
                    ProcessWmiMonitorRequest(context);
                }
                else if (rawUrl.Equals(MON_SNMP_GET_REQUEST))
                {
                    ProcessSnmpGetRequest(context);
                }
                else if (rawUrl.Equals(MON_SNMP_WALK_REQUEST))
                {
                    ProcessSnmpWalkRequest(context);
                }
                else if (rawUrl.Equals(MON_SNMP_WALK_ON_ERROR_GET_REQUEST))
                {
                    ProcessSnmpWalkOnErrorGetRequest(context);
                }
                else if (rawUrl.Equals(MON_SNMP_GET_ON_ERROR_WALK_REQUEST))
                {
                    ProcessSnmpGetOnErrorWalkRequest(context);
                }
                else if (rawUrl.Equals(HEALTH_CHECK_REQUEST))
                {
                    ProcessHealthCheckRequest(context);
                }
                else
                {
                    // The status is set before the writer touches OutputStream, because the
                    // headers go out with the first bytes written. The inner using closes the
                    // output stream, and disposing the response then closes the response itself.
                    using (HttpListenerResponse response = context.Response)
                    {
                        response.StatusCode = (int)HttpStatusCode.NotFound;
                        response.StatusDescription = "Not Found";
                        using (StreamWriter writer = new StreamWriter(context.Response.OutputStream))
                        {
                            writer.Write("Not Found");
                        }
                        Log.Error(string.Format("sc=404, method = {0}, urlpath = {1}", reqMethod, rawUrl));
                    }
                }
            }
            catch (Exception e)
            {
                // The handlers catch their own errors, so failures seen here come from routing or
                // from the 404 reply.
                Log.Error(string.Format("HandleContext, message = {0}", e.Message));
            }
        }

        /// <summary>
        /// The same pattern is used in every handler. Status 200 is set first and replaced by 500
        /// in the inner catch. The reply string is built on either path, and WriteResponse runs
        /// last so the headers already hold the final status. The outer catch only sees failures
        /// while writing or disposing the response.
        /// </summary>
        private static void ProcessPingRequest(HttpListenerContext context)
        {
            try
            {
                using (HttpListenerResponse response = context.Response)
                {
                    string responseStr = "";

                    try
                    {
                        // GetJsonParameter returns null for a non-POST or non-JSON request.
                        // JsonConvert.DeserializeObject throws ArgumentNullException on null, and
                        // the inner catch answers that with 500 and the exception text.
                        PingRequest reqPing = 
                            JsonConvert.DeserializeObject<PingRequest>(GetJsonParameter(context.Request));

                        response.StatusCode = (int)HttpStatusCode.OK;
                        response.StatusDescription = "OK";
                        response.ContentType = "application/json";

                        Log.Info(string.Format("cid = {0}, ping host = {1}, timeout= {2}, count = {3}",
                            reqPing.CollectId, reqPing.Host, reqPing.Timeout, reqPing.PingCount));

                        // PingResultAsJSON returns text that is already serialized, and that text
                        // is written unchanged as the body.
                        responseStr = Pinger.PingResultAsJSON(
                            reqPing.Host, reqPing.Timeout, reqPing.PingCount, reqPing.PacketSize);

                        Log.Info(string.Format("cid = {0}, ping host = {1}, sc = {2}",
                            reqPing.CollectId, reqPing.Host, response.StatusCode));
                    }
                    catch (Exception e)
                    {
                        // error message...
                        responseStr = JsonConvert.SerializeObject(
                            new Dictionary<string, object>()
                            {
                                {"successFlg", false}
                                , {"hostname", ""}
                                , {"bufferSize", 0}
                                , {"sentCount", 0}
                                , {"recvCount", 0}
                                , {"lostCount", 0}
                                , {"min", 0}
                                , {"max", 0}
                                , {"avg", 0}
                                , {"total", 0}
                                , {"packetLoss", 100}
                                , {"message", e.Message}
                            }
                            , Formatting.Indented
                            );

                        // The failure body built above still lists every ping field, with zero
                        // counts and packetLoss 100, and puts the exception text in message. A
                        // client can therefore read it the same way as a result.
                        response.StatusCode = (int)HttpStatusCode.InternalServerError;
                        response.StatusDescription = "Internal Server Error";

                        Log.Error(string.Format("reqtype = {0}, sc = {1}, message = {2}",
                            "ping", response.StatusCode, e.Message));
                    }

                    WriteResponse(response, responseStr);
                }
            }
            catch (Exception e)
            {
                Log.Error(string.Format("reqtype = {0}, message = {1}",
                    "ping", e.Message));
            }
        }

        /// <summary>
        /// Follows the same reply pattern as ping. The text from Pinger.TracerouteToFormattedString
        /// is wrapped in an object as traceResponse, next to successFlg true.
        /// </summary>
        private static void ProcessTraceRequest(HttpListenerContext context)
        {
            try
            {
                using (HttpListenerResponse response = context.Response)
                {
                    string responseStr = "";

                    try
                    {
                        TraceRequest reqTrace =
                            JsonConvert.DeserializeObject<TraceRequest>(GetJsonParameter(context.Request));

                        response.StatusCode = (int)HttpStatusCode.OK;
                        response.StatusDescription = "OK";
                        response.ContentType = "application/json";

                        // The request's Timeout is multiplied by 1000 before it reaches Pinger, so
                        // 3 becomes 3000. The log line below shows the unscaled value.
                        int tmout = reqTrace.Timeout * 1000;

                        Log.Info(string.Format("trace host = {0}, timeout= {1}, maxhop = {2}",
                            reqTrace.Host, reqTrace.Timeout, reqTrace.MaxHop));

                        string tracertResult = 
                            Pinger.TracerouteToFormattedString(reqTrace.Host, tmout, reqTrace.MaxHop);
                        
                        responseStr = JsonConvert.SerializeObject(
                            new Dictionary<string, object>()
                            {
                                {"successFlg", true}
                                , {"traceResponse", tracertResult}
                            }
                            , Formatting.Indented
                            );

                        Log.Info(string.Format("trace host = {0}, sc= {1}",
                            reqTrace.Host, response.StatusCode));
                    }
                    catch (Exception e)
                    {
                        // error message...
                        responseStr = JsonConvert.SerializeObject(
                            new Dictionary<string, object>()
                            {
                                {"successFlg", false}
                                , {"message", e.Message}
                            }
                            , Formatting.Indented
                            );

                        response.StatusCode = (int)HttpStatusCode.InternalServerError;
                        response.StatusDescription = "Internal Server Error";

                        Log.Error(string.Format("reqtype = {0}, sc = {1}, message = {2}",
                            "trace", response.StatusCode, e.Message));
                    }

                    WriteResponse(response, responseStr);
                }
            }
            catch (Exception e)
            {
                Log.Error(string.Format("reqtype = {0}, message = {1}",
                    "trace", e.Message));
            }
        }

        /// <summary>
        /// Filled by Newtonsoft, which matches JSON names to these properties without regard to
        /// case, so "host" fills Host. Missing numbers stay 0 and missing strings stay empty.
        /// </summary>
        internal class PingRequest
        {
            public string   CollectId { get; set; } = "";
            public string   Host { get; set; } = "";
            public int      Timeout { get; set; }
            public int      PingCount { get; set; }
            public int      PacketSize { get; set; }
        }

        /// <summary>
        /// Timeout is scaled by 1000 in ProcessTraceRequest, and MaxHop is passed on as given.
        /// </summary>
        internal class TraceRequest
        {
            public string   Host { get; set; } = "";
            public int      Timeout { get; set; }
            public int      MaxHop { get; set; }
        }

        /// <summary>
        /// Body of both WMI routes. Domain, ServerIp, UserId and UserPassword go to the
        /// QuaraLin.WmiQueryObject constructor. MaxRowCount and WatchDogTimeout are read only by
        /// /mon/wmi, and CollectId also starts the temp file name there.
        /// </summary>
        internal class WmiEventRequest
        {
            public string   UserId { get; set; } = "";
            public string   UserPassword { get; set; } = "";
            public string   Domain { get; set; } = "";
            public string   ServerIp { get; set; } = "";
            public string   Wql { get; set; } = "";
            public int      MaxRowCount { get; set; }
            public int      WatchDogTimeout { get; set; }
            public string   CollectId { get; set; } = "";
        }

        /// <summary>
        /// Gives WmiQueryObject.Run a new temp file path and the query limits, then parses Run's
        /// JSON reply for result, count and error. The handler replies with successFlg, message,
        /// count and saveFilePath. On failure with a count of 0, the temp file is deleted.
        /// </summary>
        private static void ProcessWmiEventRequest(HttpListenerContext context)
        {
            try
            {
                using (HttpListenerResponse response = context.Response)
                {
                    string responseStr = "";

                    try
                    {
                        WmiEventRequest reqWmi =
                            JsonConvert.DeserializeObject<WmiEventRequest>(GetJsonParameter(context.Request));

                        response.StatusCode = (int)HttpStatusCode.OK;
                        response.StatusDescription = "OK";
                        response.ContentType = "application/json";

                        Log.Info(string.Format("cid = {0}, wmi-event host = {1}, wql = {2}",
                            reqWmi.CollectId, reqWmi.ServerIp, reqWmi.Wql));

                        // Only the path is made here, together with the temp folder if it is
                        // missing. A CollectId that resolves outside that folder makes
                        // CreateTempSaveFile throw ArgumentException, which ends as a 500 reply
                        // with the message invalid collectId.
                        string saveFilePath = CreateTempSaveFile(reqWmi.CollectId);

                        QuaraLin.WmiQueryObject wmi = new QuaraLin.WmiQueryObject(
                                    reqWmi.Domain, reqWmi.ServerIp, reqWmi.UserId, reqWmi.UserPassword);

                        string retMessage = wmi.Run(
                            saveFilePath, reqWmi.Wql, reqWmi.MaxRowCount, reqWmi.WatchDogTimeout);

                        // Run's return text must be a JSON object. Anything else throws during
                        // parsing and becomes a 500 reply.
                        JObject parsedJobj =
                                    JsonConvert.DeserializeObject<JObject>(retMessage);

                        JToken jsuccessFlg = parsedJobj.GetValue("result");
                        // When count is missing, the outcome is logged together with the error
                        // text before the reply is built.
                        if(parsedJobj.GetValue("count") == null)
                        {
                            Log.Info(string.Format("cid = {0}, wmi-event host = {1}, successFlg = {2}, message = {3}",
                                            reqWmi.CollectId, reqWmi.ServerIp, jsuccessFlg, parsedJobj.GetValue("error")));
                        }

                        // An error without "count" reads as 0, so the reply carries the error text.
                        string count = parsedJobj.GetValue("count")?.ToString() ?? "0";
                        string message = "OK";

                        Dictionary<string, Object> responseMap = new Dictionary<string, Object>();

                        // Success is decided by comparing the result token's text with "true". A
                        // missing result token makes ToString throw, and the request ends as a 500
                        // reply.
                        if (jsuccessFlg.ToString().Equals("true"))
                        {
                            responseMap.Add("successFlg", true);
                            responseMap.Add("message", message);
                            responseMap.Add("count", count);
                            responseMap.Add("saveFilePath", saveFilePath);
                        }
                        else
                        {
                            // On failure, message is the error token's text. If the error token is
                            // missing, this throws, and the reply becomes the generic 500 body
                            // instead.
                            message = parsedJobj.GetValue("error").ToString();

                            responseMap.Add("successFlg", false);
                            responseMap.Add("message", message);
                            responseMap.Add("count", count);
                            responseMap.Add("saveFilePath", saveFilePath);

                            // zero정보는 의미가 없으므로 삭제.
                            if (int.Parse(count) == 0)
                            {
                                File.Delete(saveFilePath);
                            }
                        }

                        responseStr = JsonConvert.SerializeObject(responseMap, Formatting.Indented);

                        Log.Info(string.Format("cid = {0}, wmi-event host = {1}, successFlg = {2}, count={3}, message = {4}",
                            reqWmi.CollectId, reqWmi.ServerIp, jsuccessFlg, count, message));
                    }
                    catch (Exception e)
                    {
                        // error message...
                        responseStr = JsonConvert.SerializeObject(
                            new Dictionary<string, object>()
                            {
                                {"successFlg", false}
                                , {"message", e.Message}
                            }
                            , Formatting.Indented
                            );

                        response.StatusCode = (int)HttpStatusCode.InternalServerError;
                        response.StatusDescription = "Internal Server Error";

                        Log.Error(string.Format("reqtype = {0}, sc = {1}, message = {2}",
                            "wmi-event", response.StatusCode, e.Message));
                    }

                    WriteResponse(response, responseStr);
                }
            }
            catch (Exception e)
            {
                Log.Error(string.Format("reqtype = {0}, message = {1}",
                    "wmi-event", e.Message));
            }
        }


        /// <summary>
        /// Runs the WQL query through RunQuery and replies with RunQuery's own JSON object, with
        /// its status renamed: result becomes successFlg and error becomes message. Every other
        /// field passes through unchanged.
        /// </summary>
        private static void ProcessWmiMonitorRequest(HttpListenerContext context)
        {
            try
            {
                using (HttpListenerResponse response = context.Response)
                {
                    string responseStr = "";

                    try
                    {
                        WmiEventRequest reqWmi =
                            JsonConvert.DeserializeObject<WmiEventRequest>(GetJsonParameter(context.Request));

                        response.StatusCode = (int)HttpStatusCode.OK;
                        response.StatusDescription = "OK";
                        response.ContentType = "application/json";

                        Log.Info(string.Format("cid = {0}, wmi-mon host = {1}, wql = {2}",
                            reqWmi.CollectId, reqWmi.ServerIp, reqWmi.Wql));

                        QuaraLin.WmiQueryObject wmi = new QuaraLin.WmiQueryObject(
                                    reqWmi.Domain, reqWmi.ServerIp, reqWmi.UserId, reqWmi.UserPassword);

                        string retMessage = wmi.RunQuery(reqWmi.Wql);

                        JObject parsedJobj =
                                    JsonConvert.DeserializeObject<JObject>(retMessage);

                        JToken jsuccessFlg = parsedJobj.GetValue("result");
                        if (jsuccessFlg.ToString().Equals("true"))
                        {
                            // JObject.Add throws if the object already has that property name, and
                            // that turns into a 500 reply.
                            parsedJobj.Add("successFlg", true);
                            parsedJobj.Add("message", "OK");
                        }
                        else
                        {
                            parsedJobj.Add("successFlg", false);
                            // The error value is read before error is removed below, so its text
                            // survives as message.
                            parsedJobj.Add("message", parsedJobj.GetValue("error"));
                        }

                        // Remove returns false and does nothing when the key is absent, so a
                        // success object without an error field works here as well.
                        parsedJobj.Remove("result");
                        parsedJobj.Remove("error");

                        responseStr = JsonConvert.SerializeObject(parsedJobj, Formatting.Indented);

                        // Read back after the rewrite, so the log shows the final message, while
                        // jsuccessFlg still holds the removed result token.
                        JToken jmessage = parsedJobj.GetValue("message");

                        Log.Info(string.Format("cid = {0}, wmi-mon host = {1}, successFlg = {2}, message = {3}",
                            reqWmi.CollectId, reqWmi.ServerIp, jsuccessFlg, jmessage));
                    }
                    catch (Exception e)
                    {
                        // error message...
                        responseStr = JsonConvert.SerializeObject(
                            new Dictionary<string, object>()
                            {
                                {"successFlg", false}
                                , {"message", e.Message}
                            }
                            , Formatting.Indented
                            );

                        response.StatusCode = (int)HttpStatusCode.InternalServerError;
                        response.StatusDescription = "Internal Server Error";

                        Log.Error(string.Format("reqtype = {0}, sc = {1}, message = {2}",
                            "wmi-mon", response.StatusCode, e.Message));
                    }

                    WriteResponse(response, responseStr);
                }
            }
            catch (Exception e)
            {
                Log.Error(string.Format("reqtype = {0}, message = {1}",
                    "wmi-mon", e.Message));
            }
        }

        /// <summary>
        /// Turns SNMP exception values into .NET exceptions, so the caller's catch replies 500 with
        /// the type name as message. For example, a NoSuchInstance value gives the message
        /// NoSuchInstance. All other types pass through without a throw.
        /// </summary>
        private static void CheckSnmpTypeAndThrowException(Variable val)
        {
            SnmpType responseType = val.Data.TypeCode;

            if (responseType == SnmpType.Null)
            {
                throw new Exception("Null ");
            }
            else if (responseType == SnmpType.NoSuchObject)
            {
                throw new Exception("NoSuchObject");
            }
            else if (responseType == SnmpType.NoSuchInstance)
            {
                throw new Exception("NoSuchInstance");
            }
            else if(responseType == SnmpType.Unknown)
            {
                throw new Exception("Unknown");
            }
        }

        /// <summary>
        /// Runs one SNMP get. The value is checked for exception types before conversion, so an
        /// absent OID is reported as a failure and not as data.
        /// </summary>
        private static void ProcessSnmpGetRequest(HttpListenerContext context)
        {
            try
            {
                using (HttpListenerResponse response = context.Response)
                {
                    string responseStr = "";

                    try
                    {
                        SnmpRequest reqSnmp =
                            JsonConvert.DeserializeObject<SnmpRequest>(GetJsonParameter(context.Request));

                        response.StatusCode = (int)HttpStatusCode.OK;
                        response.StatusDescription = "OK";
                        response.ContentType = "application/json";

                        Log.Info(string.Format("cid = {0}, snmp-get host = {1}, ver={2}, oid = {3}",
                            reqSnmp.CollectId, reqSnmp.IpAddress, reqSnmp.SnmpVersion, reqSnmp.OidString));

                        // Each request builds its own Snmp instance.
                        Snmp snmp = new Snmp();

                        Variable val = snmp.Snmpget(reqSnmp);

                        CheckSnmpTypeAndThrowException(val);

                        responseStr = JsonConvert.SerializeObject(
                            new Dictionary<string, object>()
                            {
                                {"successFlg", true}
                                , {"message", "OK"}
                                , {"variable", ConvertVariableDictionary(val)}
                            }
                            , Formatting.Indented
                            );

                        Log.Info(string.Format("cid = {0}, snmp-get host = {1}, ver={2}, oid = {3}, sucessFlg = {4}",
                            reqSnmp.CollectId, reqSnmp.IpAddress, reqSnmp.SnmpVersion, reqSnmp.OidString, true));
                    }
                    catch (Exception e)
                    {
                        // error message...
                        responseStr = JsonConvert.SerializeObject(
                            new Dictionary<string, object>()
                            {
                                {"successFlg", false}
                                , {"message", e.Message}
                            }
                            , Formatting.Indented
                            );

                        response.StatusCode = (int)HttpStatusCode.InternalServerError;
                        response.StatusDescription = "Internal Server Error";

                        Log.Error(string.Format("reqtype = {0}, sc = {1}, message = {2}",
                            "snmp-get", response.StatusCode, e.Message));
                    }

                    WriteResponse(response, responseStr);
                }
            }
            catch (Exception e)
            {
                Log.Error(string.Format("reqtype = {0}, message = {1}",
                    "snmp-get", e.Message));

            }
        }

        /// <summary>
        /// Runs an SNMP walk and converts the returned list in order. Unlike the get, the entries
        /// are not passed through CheckSnmpTypeAndThrowException.
        /// </summary>
        private static void ProcessSnmpWalkRequest(HttpListenerContext context)
        {
            try
            {
                using (HttpListenerResponse response = context.Response)
                {
                    string responseStr = "";

                    try
                    {
                        SnmpRequest reqSnmp =
                            JsonConvert.DeserializeObject<SnmpRequest>(GetJsonParameter(context.Request));

                        response.StatusCode = (int)HttpStatusCode.OK;
                        response.StatusDescription = "OK";
                        response.ContentType = "application/json";

                        Log.Info(string.Format("cid = {0}, snmp-walk host = {1}, ver={2}, oid = {3}",
                            reqSnmp.CollectId, reqSnmp.IpAddress, reqSnmp.SnmpVersion, reqSnmp.OidString));

                        Snmp snmp = new Snmp();
                        var vars = snmp.Snmpwalk(reqSnmp);

                        responseStr = JsonConvert.SerializeObject(
                            new Dictionary<string, object>()
                            {
                                {"successFlg", true}
                                , {"message", "OK"}
                                , {"varBindings", ConvertVariablesDictionary(vars)}
                            }
                            , Formatting.Indented
                            );

                        Log.Info(string.Format("cid = {0}, snmp-walk host = {1}, ver={2}, oid = {3}, sucessFlg = {4}",
                            reqSnmp.CollectId, reqSnmp.IpAddress, reqSnmp.SnmpVersion, reqSnmp.OidString, true));
                    }
                    catch (Exception e)
                    {
                        // error message...
                        responseStr = JsonConvert.SerializeObject(
                            new Dictionary<string, object>()
                            {
                                {"successFlg", false}
                                , {"message", e.Message}
                            }
                            , Formatting.Indented
                            );

                        response.StatusCode = (int)HttpStatusCode.InternalServerError;
                        response.StatusDescription = "Internal Server Error";

                        Log.Error(string.Format("reqtype = {0}, sc = {1}, message = {2}",
                            "snmp-walk", response.StatusCode, e.Message));
                    }

                    WriteResponse(response, responseStr);
                }
            }
            catch (Exception e)
            {
                Log.Error(string.Format("reqtype = {0}, message = {1}",
                    "snmp-walk", e.Message));

            }
        }

        /// <summary>
        /// Walks first. If the walk throws, a timeout is answered at once with 500, and any other
        /// error retries one get with the same request. A body that fails to parse is answered
        /// before any SNMP call. The stopwatch covers parsing, the walk and the fallback, and its
        /// elapsed time appears in the timeout and get log lines.
        /// </summary>
        private static void ProcessSnmpWalkOnErrorGetRequest(HttpListenerContext context)
        {
            try
            {
                System.Diagnostics.Stopwatch stopWatch = new System.Diagnostics.Stopwatch();
                stopWatch.Start();

                using (HttpListenerResponse response = context.Response)
                {
                    string responseStr = "";
                    // Declared outside the parse try so that the later blocks can log them. The
                    // early return in the catch means they are always assigned when read.
                    SnmpRequest reqSnmp;
                    long reqId;
                    try
                    {
                        reqSnmp =
                            JsonConvert.DeserializeObject<SnmpRequest>(GetJsonParameter(context.Request));
                        reqId = reqSnmp.RequestId;
                    }
                    catch (Exception e)
                    {
                        // A body that is missing, not JSON or fails to parse is answered with its
                        // cause, like any other failure.
                        response.StatusCode = (int)HttpStatusCode.InternalServerError;
                        response.StatusDescription = "Internal Server Error";

                        Log.Error(string.Format("reqtype = {0}, sc = {1}, message = {2}",
                            "snmp-walkget", response.StatusCode, e.Message));

                        WriteResponse(response, JsonConvert.SerializeObject(
                            new Dictionary<string, object>()
                            {
                                {"successFlg", false}
                                , {"message", e.Message}
                            }
                            , Formatting.Indented
                            ));
                        return;
                    }

                    // Set only after parsing succeeds. Every later failure path overwrites it with
                    // 500 before WriteResponse.
                    response.StatusCode = (int)HttpStatusCode.OK;
                    response.StatusDescription = "OK";
                    response.ContentType = "application/json";

                    // One instance serves both the walk and the fallback get.
                    Snmp snmp = new Snmp();
                    try
                    {
                        Log.Info(string.Format("reqid={0}, cid = {1}, snmp-walkget-walk host = {2}, ver={3}, oid = {4},  timeStamp = {5}",
                                            reqId, reqSnmp.CollectId, reqSnmp.IpAddress,
                                            reqSnmp.SnmpVersion, reqSnmp.OidString, reqSnmp.TimeStamp));
                        var vars = snmp.Snmpwalk(reqSnmp);

                        Dictionary<string, object> resultDic = new Dictionary<string, object>();
                        resultDic.Add("successFlg", true);
                        resultDic.Add("message", "OK");
                        resultDic.Add("varBindings", ConvertVariablesDictionary(vars));
                        JsonSerializerSettings jsonSettings = new JsonSerializerSettings();
                        jsonSettings.StringEscapeHandling = StringEscapeHandling.EscapeNonAscii;
                        jsonSettings.Formatting = Formatting.Indented;
                        responseStr = JsonConvert.SerializeObject(resultDic, jsonSettings);

                        Log.Info(string.Format("reqid={0}, cid = {1}, snmp-walkget-walk host = {2}, ver={3}, oid = {4}, sucessFlg = {5}, timeStamp = {6}",
                            reqId, reqSnmp.CollectId, reqSnmp.IpAddress, reqSnmp.SnmpVersion, reqSnmp.OidString, true, reqSnmp.TimeStamp));
                    }

                    catch (Exception e)
                    {
                        // timeout이면 get 재시도 없이 오류 응답
                        try
                        {
                            // A timeout is recognised only by this text in the exception message.
                            // For example, a walk that fails with Request timed out skips the get,
                            // so no second request waits on the same agent.
                            if (e.Message.Contains("Request timed out"))
                            {
                                stopWatch.Stop();

                                // error message...
                                responseStr = JsonConvert.SerializeObject(
                                        new Dictionary<string, object>()
                                        {
                                            {"successFlg", false}
                                            , {"message", e.Message}
                                        }
                                        , Formatting.Indented
                                        );

                                response.StatusCode = (int)HttpStatusCode.InternalServerError;
                                response.StatusDescription = "Internal Server Error";

                                Log.Error(string.Format("reqid={0}, cid = {1}, snmp-walkget-walk host = {2}, ver={3}, oid = {4}, timeout = {5}, elapsed = {6}(ms), message = {7}, timeStamp = {8}",
                                        reqId, reqSnmp.CollectId, reqSnmp.IpAddress, reqSnmp.SnmpVersion, reqSnmp.OidString, reqSnmp.Timeout, stopWatch.ElapsedMilliseconds, e.Message, reqSnmp.TimeStamp));
                            }
                            else
                            {
                                // The fallback uses the same request, OID included. The value goes
                                // through the same exception-type check as in
                                // ProcessSnmpGetRequest.
                                Variable val = snmp.Snmpget(reqSnmp);
                                CheckSnmpTypeAndThrowException(val);

                                // Wrapped in a one-element list so that varBindings has the same
                                // array shape as a walk reply.
                                List<Dictionary<string, object>> vars = new List<Dictionary<string, object>>();
                                vars.Add(ConvertVariableDictionary(val));

                                // This path uses plain indented formatting, so non-ASCII text is
                                // not escaped as it is in the walk reply.
                                responseStr = JsonConvert.SerializeObject(
                                    new Dictionary<string, object>()
                                    {
                                    {"successFlg", true}
                                        , {"message", "OK"}
                                        , {"varBindings", vars}
                                    }
                                    , Formatting.Indented
                                    );

                                stopWatch.Stop();
                                Log.Info(string.Format("reqid={0}, cid = {1}, snmp-walkget-get host = {2}, ver={3}, oid = {4}, timeout = {5}, elapsed = {6}(ms), sucessFlg = {7}, timeStamp = {8}",
                                        reqId, reqSnmp.CollectId, reqSnmp.IpAddress, reqSnmp.SnmpVersion, reqSnmp.OidString, reqSnmp.Timeout, stopWatch.ElapsedMilliseconds, true, reqSnmp.TimeStamp));
                            }
                        }
                        catch (Exception e2)
                        {
                            // Reached when the get fails or is rejected by the type check. The
                            // get's error, not the walk's, becomes the message.
                            stopWatch.Stop();
                            // error message...
                            responseStr = JsonConvert.SerializeObject(
                                new Dictionary<string, object>()
                                {
                                {"successFlg", false}
                                    , {"message", e2.Message}
                                }
                                , Formatting.Indented
                                );

                            response.StatusCode = (int)HttpStatusCode.InternalServerError;
                            response.StatusDescription = "Internal Server Error";

                            Log.Error(string.Format("reqid={0}, cid = {1}, snmp-walkget-get host = {2}, ver={3}, oid = {4}, timeout = {5}, elapsed = {6}(ms), message = {7}, timeStamp = {8}",
                                    reqId, reqSnmp.CollectId, reqSnmp.IpAddress, reqSnmp.SnmpVersion, reqSnmp.OidString, reqSnmp.Timeout, stopWatch.ElapsedMilliseconds, e2.Message, reqSnmp.TimeStamp));
                        }
                    }

                    WriteResponse(response, responseStr);
                }
            }
            catch (Exception e)
            {
                Log.Error(string.Format("reqtype = {0}, message = {1}",
                    "snmp-walkget", e.Message));

            }
        }

        /// <summary>
        /// Uses the same parse-first structure and stopwatch as the walkget handler, but delegates
        /// all SNMP work to Snmp.SnmpgetOnErrorWalk. Any exception from that call, a timeout
        /// included, is answered directly with 500 and its message, and no further retry happens
        /// here.
        /// </summary>
        private static void ProcessSnmpGetOnErrorWalkRequest(HttpListenerContext context)
        {
            try
            {
                System.Diagnostics.Stopwatch stopWatch = new System.Diagnostics.Stopwatch();
                stopWatch.Start();

                using (HttpListenerResponse response = context.Response)
                {
                    string responseStr = "";
                    SnmpRequest reqSnmp;
                    long reqId;
                    try
                    {
                        reqSnmp =
                            JsonConvert.DeserializeObject<SnmpRequest>(GetJsonParameter(context.Request));
                        reqId = reqSnmp.RequestId;
                    }
                    catch (Exception e)
                    {
                        // A body that is missing, not JSON or fails to parse is answered with its
                        // cause, like any other failure.
                        response.StatusCode = (int)HttpStatusCode.InternalServerError;
                        response.StatusDescription = "Internal Server Error";

                        Log.Error(string.Format("reqtype = {0}, sc = {1}, message = {2}",
                            "snmp-getwalk", response.StatusCode, e.Message));

                        WriteResponse(response, JsonConvert.SerializeObject(
                            new Dictionary<string, object>()
                            {
                                {"successFlg", false}
                                , {"message", e.Message}
                            }
                            , Formatting.Indented
                            ));
                        return;
                    }

                    response.StatusCode = (int)HttpStatusCode.OK;
                    response.StatusDescription = "OK";
                    response.ContentType = "application/json";

                    Snmp snmp = new Snmp();
                    try
                    {
                        Log.Info(string.Format("reqid={0}, cid = {1}, snmp-getwalk host = {2}, ver={3}, oid = {4},  timeStamp = {5}",
                                            reqId, reqSnmp.CollectId, reqSnmp.IpAddress,
                                            reqSnmp.SnmpVersion, reqSnmp.OidString, reqSnmp.TimeStamp));
                        // The returned list is converted like a walk reply and serialized with
                        // non-ASCII escaped.
                        var vars = snmp.SnmpgetOnErrorWalk(reqSnmp);

                        Dictionary<string, object> resultDic = new Dictionary<string, object>();
                        resultDic.Add("successFlg", true);
                        resultDic.Add("message", "OK");
                        resultDic.Add("varBindings", ConvertVariablesDictionary(vars));
                        JsonSerializerSettings jsonSettings = new JsonSerializerSettings();
                        jsonSettings.StringEscapeHandling = StringEscapeHandling.EscapeNonAscii;
                        jsonSettings.Formatting = Formatting.Indented;
                        responseStr = JsonConvert.SerializeObject(resultDic, jsonSettings);

                        stopWatch.Stop();
                        Log.Info(string.Format("reqid={0}, cid = {1}, snmp-getwalk host = {2}, ver={3}, oid = {4}, timeout = {5}, elapsed = {6}(ms), sucessFlg = {7}, timeStamp = {8}",
                                 reqId, reqSnmp.CollectId, reqSnmp.IpAddress, reqSnmp.SnmpVersion,
                                 reqSnmp.OidString, reqSnmp.Timeout, stopWatch.ElapsedMilliseconds, true, reqSnmp.TimeStamp));
                    }
                    catch (Exception e)
                    {
                        stopWatch.Stop();
                        // error message...
                        responseStr = JsonConvert.SerializeObject(
                                        new Dictionary<string, object>()
                                        {
                                            {"successFlg", false}
                                            , {"message", e.Message}
                                        }
                                        , Formatting.Indented
                                        );

                        response.StatusCode = (int)HttpStatusCode.InternalServerError;
                        response.StatusDescription = "Internal Server Error";

                        Log.Error(string.Format("reqid={0}, cid = {1}, snmp-getwalk host = {2}, ver={3}, oid = {4}, timeout = {5}, elapsed = {6}(ms), message = {7}, timeStamp = {8}",
                                        reqId, reqSnmp.CollectId, reqSnmp.IpAddress, reqSnmp.SnmpVersion, reqSnmp.OidString, reqSnmp.Timeout, stopWatch.ElapsedMilliseconds, e.Message, reqSnmp.TimeStamp));
                    }

                    WriteResponse(response, responseStr);
                }
            }
            catch (Exception e)
            {
                Log.Error(string.Format("reqtype = {0}, message = {1}",
                    "snmp-getwalk", e.Message));

            }
        }

        /// <summary>
        /// Reads nothing from the request. StatusCode is never set on success, so it keeps the
        /// HttpListenerResponse default of 200, which is also what the log line shows. message
        /// holds DateTime.Now, which Newtonsoft writes as an ISO 8601 date string.
        /// </summary>
        private static void ProcessHealthCheckRequest(HttpListenerContext context)
        {
            try
            {
                using (HttpListenerResponse response = context.Response)
                {
                    string responseStr = "";

                    try
                    {
                        responseStr = JsonConvert.SerializeObject(
                            new Dictionary<string, object>()
                            {
                                {"successFlg", true}
                                , {"message", DateTime.Now}
                            }
                            , Formatting.Indented
                            );

                        Log.Info(string.Format("reqtype = {0}, sc = {1}",
                            "health-check", response.StatusCode));
                    }
                    catch (Exception e)
                    {
                        // error message...
                        responseStr = JsonConvert.SerializeObject(
                            new Dictionary<string, object>()
                            {
                                {"successFlg", false}
                                , {"message", e.Message}
                            }
                            , Formatting.Indented
                            );

                        response.StatusCode = (int)HttpStatusCode.InternalServerError;
                        response.StatusDescription = "Internal Server Error";

                        Log.Error(string.Format("reqtype = {0}, sc = {1}, message = {2}",
                            "health-check", response.StatusCode, e.Message));
                    }

                    WriteResponse(response, responseStr);
                }
            }
            catch (Exception e)
            {
                Log.Error(string.Format("reqtype = {0}, message = {1}",
                    "health-check", e.Message));

            }
        }

        /// <summary>
        /// Keeps the order of the varbinds. An empty list gives an empty JSON array.
        /// </summary>
        private static List<Dictionary<string, object>> ConvertVariablesDictionary(
                    List<Variable> varBindings)
        {
            List<Dictionary<string, object>> retVal = 
                new List<Dictionary<string, object>>();

            foreach(Variable var in varBindings)
            {
                retVal.Add(ConvertVariableDictionary(var));
            }

            return retVal;
        }

        /// <summary>
        /// Each variable becomes Id, the OID's text, plus Data. A TimeTicks value also gets a
        /// TimeSpan field. For example, the text 00:01:00 parses to 60000 ms, and dividing by 10
        /// gives 6000 as Data, which is the count in hundredths of a second. TimeSpan keeps
        /// 00:01:00.
        /// </summary>
        private static Dictionary<string, object> ConvertVariableDictionary(Variable val)
        {
            Dictionary<string, object> objDic = new Dictionary<string, object>();
            objDic.Add("Id", val.Id.ToString());

            // 시간 형식이면 문자/숫자 나누어 처리
            if (val.Data.TypeCode == SnmpType.TimeTicks)
            {
                string timeSpan = val.Data.ToString();
                // Data.ToString is expected to give TimeSpan-style text here. A FormatException
                // would fail the whole reply with 500.
                TimeSpan span = TimeSpan.Parse(timeSpan);
                double timeTicks = span.TotalMilliseconds / 10d;
                objDic.Add("Data", Convert.ToInt64(timeTicks));
                objDic.Add("TimeSpan", timeSpan);
            }
            else
            {
                objDic.Add("Data", val.Data.ToString());
            }

            return objDic;
        }

        private static string UnicodeToUTF8(string from)
        {
            Encoding utf8 = Encoding.UTF8;
            byte[] utf8Bytes = utf8.GetBytes(from);
            char[] utf8str = utf8Bytes.Select(b => (char)b).ToArray();

            return new string(utf8str);
        }

        /// <summary>
        /// Writes the whole body through a StreamWriter, which uses UTF-8 by default. Disposing the
        /// writer also closes the response output stream. Callers set the status and headers first,
        /// because those are sent with the first bytes. A write failure is logged together with the
        /// unsent body and is not rethrown.
        /// </summary>
        private static void WriteResponse(HttpListenerResponse response, string responseContent)
        {
            try
            {
                // Write the response info 
                using (StreamWriter writer = new StreamWriter(response.OutputStream))
                {
                    writer.Write(responseContent);
                    writer.Flush();
                }
            }
            catch (Exception e)
            {
                Log.Error(responseContent);
                Log.Error(e.Message);
            }
        }

        /// <summary>
        /// Returns the body only for a POST whose Content-Type starts with application/json in any
        /// case, such as application/json; charset=utf-8. Otherwise it returns null. The body is
        /// always decoded as UTF-8, whatever charset is declared, and reading it consumes and
        /// closes the input stream.
        /// </summary>
        private static string GetJsonParameter(HttpListenerRequest request)
        {
            if (request.HttpMethod == "POST"
                    && request.ContentType != null
                    && request.ContentType.ToLower().StartsWith("application/json"))
            {
                using (Stream stream = request.InputStream)
                {
                    using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
                    {
                        return reader.ReadToEnd();
                    }
                }
            }

            return null;
        }

        // temp 폴더에 collectId + GUID + .json 파일명으로 저장
        private static string CreateTempSaveFile(string collectId)
        {
            // CreateDirectory also makes any missing parent folders, and it does nothing if the
            // folder already exists.
            string tmpPath = Path.Combine(EnviromentUtil.GetHomeDirectory(), "temp");
            if (!Directory.Exists(tmpPath))
            {
                Directory.CreateDirectory(tmpPath);
            }

            // collectId is followed directly by the GUID's 36-character hyphenated text, so cid7
            // gives a name starting with cid7 and then the GUID. The separator is a backslash on
            // every platform.
            string savePath = tmpPath + '\\' + collectId + Guid.NewGuid() + ".json";

            // Both sides are made absolute so that ".." or a rooted part in collectId is resolved
            // before comparing. The trailing directory separator keeps a sibling such as "temp2\x"
            // from passing as a prefix match of "temp".
            string fullTmpPath = Path.GetFullPath(tmpPath).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (!Path.GetFullPath(savePath).StartsWith(fullTmpPath, StringComparison.OrdinalIgnoreCase))
            {
                // Thrown before any file exists, so a rejected collectId leaves nothing on disk.
                // The WMI handler turns it into a 500 reply with the message invalid collectId.
                throw new ArgumentException("invalid collectId");
            }

            return savePath;
        }
    }
}
