/*
 * Writes timestamped, level-tagged lines to a daily log file in the home directory's logs folder
 * and echoes each line to the console. Each level method formats its text in WriteFormattedLog and
 * hands it to WriteLine. WriteLine queues the line in a static queue and, under a static lock,
 * works out today's file name, rolling over when the date has changed, then drains the queue into
 * the file. On rollover the previous file is gzipped, and it is deleted only once the archive is
 * written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace BrameVo
{
    class SimpleLogger
    {
        [Flags]
        private enum LogLevel { TRACE, INFO, DEBUG, WARNING, ERROR, FATAL }

        /// <summary>
        /// File names take the form assist.yyyy_MM_dd.log, built in createLogFileName.
        /// </summary>
        private const string FILE_NAME = "assist";
        private const string FILE_EXT = ".log";

        readonly string datetimeFormat;
        readonly string logDirectory;
        private int maxHistory = 60;
        /// <summary>
        /// Static like the queue it guards, so every logger instance takes the same lock.
        /// </summary>
        static readonly object fileLock = new object();
        private static Queue<string> logQueue = new Queue<string>();
        /// <summary>
        /// Path of the file this instance last wrote. It is empty until the first write, so the
        /// first call never archives anything. It is per instance, so each logger tracks its own
        /// rollover.
        /// </summary>
        private string logFilename = "";

        /// <summary>
        /// Resolves the log directory as logs under EnviromentUtil.GetHomeDirectory and creates it
        /// if absent; timestamps carry milliseconds.
        /// </summary>
        public SimpleLogger()
        {
            this.datetimeFormat = "yyyy-MM-dd HH:mm:ss.fff";
            string home = EnviromentUtil.GetHomeDirectory();
            this.logDirectory = Path.Combine(home, "logs");
            if (!Directory.Exists(this.logDirectory))
            {
                Directory.CreateDirectory(logDirectory);
            }
        }

        /// <summary>
        /// Keeps the current value when the string does not parse as an int, e.g. "abc" or null.
        /// </summary>
        public void setMaxHistory(string max)
        {
            int result;
            if (int.TryParse(max, out result))
            {
                this.maxHistory = result;
            }
        }

        public void setMaxHistory(int max)
        {
            this.maxHistory = max;
        }

        public void Debug(string text)
        {
            WriteFormattedLog(LogLevel.DEBUG, text);
        }

        public void Error(string text)
        {
            WriteFormattedLog(LogLevel.ERROR, text);
        }

        public void Fatal(string text)
        {
            WriteFormattedLog(LogLevel.FATAL, text);
        }

        public void Info(string text)
        {
            WriteFormattedLog(LogLevel.INFO, text);
        }

        public void Trace(string text)
        {
            WriteFormattedLog(LogLevel.TRACE, text);
        }

        public void Warning(string text)
        {
            WriteFormattedLog(LogLevel.WARNING, text);
        }

        private void WriteLine(string text, bool append = false)
        {
            try
            {
                // Null or empty text writes nothing and leaves any queued lines waiting for the
                // next call.
                if (string.IsNullOrEmpty(text))
                {
                    return;
                }

                // Queued under the lock. Whoever holds the lock writes out every pending line, so a
                // line left by a failed write goes out with the next call's write.
                lock (fileLock)
                {
                    logQueue.Enqueue(text);
                    createLogFileName();
                    // Append mode creates the file if it is missing; FileShare.Read lets others
                    // read it while it is open.
                    using (FileStream stream = new FileStream(logFilename, FileMode.Append, FileAccess.Write, FileShare.Read))
                    {
                        using (StreamWriter sw = new StreamWriter(stream, Encoding.UTF8))
                        {
                            while (logQueue.Count > 0)
                            {
                                string line = logQueue.Dequeue();
                                sw.WriteLine(line);
                                Console.WriteLine(line);
                            }
                        }
                    }
                }
            } catch (Exception e)
            {
                // Any failure, such as an unwritable file, goes only to the console along with the
                // text; it is never rethrown to the caller.
                Console.WriteLine(e.Message);
                Console.WriteLine(text);
            }
        }

        private void createLogFileName()
        {
            // The date comes from the local clock, so the first write after midnight yields a new
            // name and triggers archiving of the previous day's file.
            string today = DateTime.Now.ToString("yyyy_MM_dd");
            string logFilePath = logDirectory + "\\" + FILE_NAME + "." + today + FILE_EXT;

            // Only a change from a previously used name triggers archiving; on the same name or
            // the first call, the path is just stored.
            if (!string.IsNullOrEmpty(logFilename) && !logFilename.Equals(logFilePath))
            {
                // zip current logFilename, and delete it only once its archive is written
                if (File.Exists(logFilename) && SingleGZip(logFilename))
                {
                    File.Delete(logFilename);
                }
                // list history logs
                string[] files = Directory.GetFiles(logDirectory, "*.gz", SearchOption.TopDirectoryOnly);
                // Reverses the order GetFiles returned before echoing each archive path to the
                // console.
                Array.Reverse(files);
                for (int i = 0; i < files.Length; i++)
                {
                    Console.WriteLine(files[i]);
                }
                
            }
            logFilename = logFilePath;
        }

        /// <summary>
        /// False when the archive could not be written; the source is then left as it is.
        /// </summary>
        private bool SingleGZip(string source)
        {
            try
            {
                // File.Create overwrites any existing archive of the same name; the archive is
                // completed when the using blocks dispose the streams.
                using (Stream destination = new ICSharpCode.SharpZipLib.GZip.GZipOutputStream(File.Create(source + ".gz")))
                using (FileStream inStream = File.OpenRead(source))
                {
                    // The whole file is read into one buffer sized to its length.
                    byte[] buff = new byte[inStream.Length];
                    inStream.Read(buff, 0, buff.Length);
                    destination.Write(buff, 0, buff.Length);
                }
                return true;
            } catch (Exception e)
            {
                Console.WriteLine(e.Message);
                return false;
            }
        }

        /// <summary>
        /// Formats the logline: 2012-08-15 13:33:35.125 [INFO]    text
        /// </summary>
        private void WriteFormattedLog(LogLevel level, string text)
        {
            string pretext;
            switch (level)
            {
                case LogLevel.TRACE:
                    pretext = DateTime.Now.ToString(this.datetimeFormat) + " [TRACE]   ";
                    break;
                case LogLevel.INFO:
                    pretext = DateTime.Now.ToString(this.datetimeFormat) + " [INFO]    ";
                    break;
                case LogLevel.DEBUG:
                    pretext = DateTime.Now.ToString(this.datetimeFormat) + " [DEBUG]   ";
                    break;
                case LogLevel.WARNING:
                    pretext = DateTime.Now.ToString(this.datetimeFormat) + " [WARNING] ";
                    break;
                case LogLevel.ERROR:
                    pretext = DateTime.Now.ToString(this.datetimeFormat) + " [ERROR]   ";
                    break;
                case LogLevel.FATAL:
                    pretext = DateTime.Now.ToString(this.datetimeFormat) + " [FATAL]   ";
                    break;
                default:
                    pretext = "";
                    break;
            }

            // The level tags are padded to the same width so the text starts at one column.
            this.WriteLine(pretext + text, true);
        }
    }
}
