using BrameVo;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Xunit;

// Every test shares the process-wide home, the settings and ApiServer's static state.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BrameVo.Tests
{
    /// <summary>
    /// A home of the tests' own under the temp folder, and the checkout that the stand-ins come from.
    /// </summary>
    static class TestHome
    {
        public static readonly string Checkout = FindCheckout();
        public static readonly string Dir = Directory.CreateDirectory(
            Path.Combine(Path.GetTempPath(), "bramevo-" + Guid.NewGuid().ToString("N"))).FullName;
        public static readonly string Conf = Path.Combine(Directory.CreateDirectory(Path.Combine(Dir, "etc")).FullName, "lorrilia-site.conf");
        public static string Log { get { return Path.Combine(Dir, "logs", "assist.log"); } }
        static int writes;

        static TestHome()
        {
            Environment.SetEnvironmentVariable("SA_KALLISTA_HOME", Dir);
            Environment.SetEnvironmentVariable("WMI_REPOSITORY", Path.Combine(Checkout, "stubs", "wmi-repository.json"));
        }

        static string FindCheckout()
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "BrameVo.sln")))
            {
                dir = dir.Parent;
            }
            return dir.FullName;
        }

        /// <summary>
        /// Writes lorrilia-site.conf with a free port and the given lines, and has EnviromentUtil
        /// read it: each write gets a write time of its own, which EnviromentUtil compares. The
        /// second call is for the first load, after which EnviromentUtil only notes the write time
        /// on its next call; without it the next Configure's file would not be read.
        /// </summary>
        public static int Configure(params string[] lines)
        {
            int port = FreePort();
            File.WriteAllLines(Conf, new[] { "assist_svc_port=" + port }.Concat(lines));
            File.SetLastWriteTime(Conf, new DateTime(2020, 1, 1).AddSeconds(++writes));
            EnviromentUtil.GetProperties();
            EnviromentUtil.GetProperties();
            return port;
        }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static string ReadLog()
        {
            if (!File.Exists(Log))
            {
                return "";
            }
            using (var reader = new StreamReader(new FileStream(Log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// Polls until done answers true, for at most the given seconds.
        /// </summary>
        public static bool Within(int seconds, Func<bool> done)
        {
            for (var end = DateTime.Now.AddSeconds(seconds); DateTime.Now < end; System.Threading.Thread.Sleep(200))
            {
                if (done())
                {
                    return true;
                }
            }
            return done();
        }
    }

    public class Reply
    {
        public HttpStatusCode Status;
        public string Body;
        public JObject Json { get { return JObject.Parse(Body); } }
    }

    static class Http
    {
        /// <summary>
        /// A request to the listener, whose prefix matches Host localhost only; a body goes as JSON.
        /// </summary>
        public static Reply Send(int port, string method, string path, string body)
        {
            var request = (HttpWebRequest)WebRequest.Create("http://localhost:" + port + path);
            request.Method = method;
            request.Proxy = null;
            request.KeepAlive = false;
            if (body != null)
            {
                request.ContentType = "application/json";
                using (var writer = new StreamWriter(request.GetRequestStream()))
                {
                    writer.Write(body);
                }
            }
            HttpWebResponse response;
            try
            {
                response = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException e) when (e.Response != null)
            {
                response = (HttpWebResponse)e.Response;
            }
            using (response)
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                return new Reply { Status = response.StatusCode, Body = reader.ReadToEnd() };
            }
        }
    }

    /// <summary>
    /// An ApiServer as the service starts it, on the port of a new lorrilia-site.conf.
    /// </summary>
    public class Server : IDisposable
    {
        readonly ApiServer api = new ApiServer();

        public Server() : this(new string[0])
        {
        }

        internal Server(params string[] settings)
        {
            Port = TestHome.Configure(settings);
            api.ServerInit();
        }

        public int Port { get; private set; }

        public Reply Get(string path)
        {
            return Http.Send(Port, "GET", path, null);
        }

        public Reply Post(string path, object body)
        {
            return Http.Send(Port, "POST", path, body as string ?? JObject.FromObject(body).ToString());
        }

        public void Dispose()
        {
            api.Stop();
        }
    }
}
