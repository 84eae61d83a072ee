using System;
using System.Collections.Generic;
using System.IO;

namespace BrameVo
{
    class EnviromentUtil
    {
        private static string HOME_ENV_NAME = "SA_KALLISTA_HOME";   // system environment variable.
        private static DateTime? lastLoadTime = null;
        private static DateTime? lastWriteTime = null;
        private static Dictionary<string, string> properties = new Dictionary<string, string>();
        private static int REFRESH_INTERVAL_SECOND = 10;
        private static object lockObject = new object();

        public static string GetHomeDirectory()
        {
            string home = Environment.GetEnvironmentVariable(HOME_ENV_NAME);
            if (string.IsNullOrEmpty(home))
            {
                DirectoryInfo current = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
                // Falls back to the parent of the executable's folder, e.g. C:\app\bin gives
                // C:\app.
                home = current.Parent.FullName; // assume that parent directory of current is home directory.
            }
            return home;
        }

        /// <summary>
        /// refresh configuration.
        /// 1. If last load time is null or (now - lastLoadTime) is larger than REFRESH_INTERVAL_SECOND, reload configuration.
        /// 2. Otherwise reload configuration if the last write time of the file has changed.
        /// </summary>
        private static bool NeedToReload(string lorriliaConfig)
        {
            // The first call always reloads and starts the interval clock.
            if (!lastLoadTime.HasValue)
            {
                lastLoadTime = DateTime.Now;
                return true;
            }

            TimeSpan total;
            DateTime now = DateTime.Now;
            total = now - lastLoadTime.Value;
            // Ten or more seconds since the last reload force a reload whatever the file time,
            // e.g. loaded at 12:00:00, a call at 12:00:10 reloads.
            if (total.TotalSeconds >= REFRESH_INTERVAL_SECOND)
            {
                lastLoadTime = now;
                return true;
            }
            else
            {
                DateTime writeTime = File.GetLastWriteTime(lorriliaConfig);
                // The first time this branch runs, the stored time is set to the current one, so
                // it returns false.
                if (!lastWriteTime.HasValue)
                {
                    lastWriteTime = writeTime;
                }
                total = (writeTime - lastWriteTime.Value);
                // Any difference, earlier or later, counts as a change.
                if (total.TotalSeconds == 0d)
                {
                    return false;
                }
                else
                {
                    lastWriteTime = writeTime;
                    return true;
                }
            }
        }

        public static Dictionary<string, string> GetProperties()
        {
            // The lock guards the shared dictionary and the load times. Callers get the dictionary
            // of the last load, not a copy; a reload fills a new one, so one already handed out is
            // never changed while its caller reads it.
            lock (lockObject)
            {
                string lorriliaConfig = GetHomeDirectory() + "\\etc\\lorrilia-site.conf";
                if (!File.Exists(lorriliaConfig))
                {
                    // With no file, the values from the last load (possibly empty) are returned
                    // unchanged.
                    return properties;
                }
                //get the latest modification time of the file.
                if (!NeedToReload(lorriliaConfig))
                {
                    return properties;
                }

                properties = new Dictionary<string, string>();
                foreach (string str in File.ReadAllLines(lorriliaConfig))
                {
                    if (!string.IsNullOrWhiteSpace(str))
                    {
                        string line = str.Trim();
                        // Lines starting with # after trimming are comments.
                        if (!line.StartsWith("#"))
                        {
                            // Splits at the first '=' only, so values may contain '='. Spaces
                            // around '=' stay, e.g. "a = b" gives key "a " and value " b".
                            string[] keyValue = line.Split(new char[] { '=' }, 2);
                            if (keyValue.Length < 2)
                            {
                                continue;
                            }
                            string name = keyValue[0];
                            string value = keyValue[1];
                            // A repeated key keeps its last value.
                            if (properties.ContainsKey(name))
                            {
                                properties[name] = value;
                            }
                            else
                            {
                                properties.Add(name, value);
                            }
                        }
                    }
                }
                return properties;
            }
        }
    }
}
