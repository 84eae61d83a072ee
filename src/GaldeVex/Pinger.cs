/*
 * Sends ICMP echo requests to measure a host's reachability and latency, and walks the route to it
 * hop by hop. Ping sends a fixed number of probes one after another and folds the replies into a
 * PingEntry. PingResultAsJSON, FormatDetail and FormatSimple only render such an entry. Tracert
 * lazily yields one TracertEntry per TTL step, and FormatTrace turns that sequence into text,
 * which is when the trace probes actually go out. Every call blocks on the network.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace GaldeVex
{
    public class Pinger
    {
        /// <summary>
        /// Runs Ping and flattens the result into dictionaries, so the JSON keys are the camelCase
        /// names chosen here and not the property names of PingEntry or PingReply. The call blocks
        /// as long as Ping does, up to count times timeout milliseconds when every probe times out.
        /// </summary>
        public static string PingResultAsJSON(string hostname, int timeout, int count, int bufferSize)
        {
            PingEntry pingEntry = Ping(hostname, timeout, count, bufferSize);
            Dictionary<string, object> entry = new Dictionary<string, object>();
            entry.Add("successFlg", pingEntry.SuccessFlg);
            entry.Add("hostname", pingEntry.Hostname);
            entry.Add("bufferSize", pingEntry.BufferSize);
            entry.Add("sentCount", pingEntry.SentCount);
            entry.Add("recvCount", pingEntry.RecvCount);
            entry.Add("lostCount", pingEntry.LostCount);
            entry.Add("min", pingEntry.Min);
            entry.Add("max", pingEntry.Max);
            entry.Add("avg", pingEntry.Avg);
            entry.Add("total", pingEntry.Total);
            entry.Add("packetLoss", pingEntry.PacketLoss);
            entry.Add("message", pingEntry.Message);
            List<Dictionary<string, object>> reply = new List<Dictionary<string, object>>();
            // Each reply is reduced to four values so that every element has the same shape. A
            // reply with no address, as on a timeout, gets an empty address, and a reply without
            // options gets ttl 0.
            foreach (PingReply pr in pingEntry.ReplyList)
            {
                Dictionary<string, object> e = new Dictionary<string, object>();
                string status = pr.Status.ToString();
                string replyAddress = "";
                int ttl = 0;
                if (pr.Address != null)
                {
                    replyAddress = pr.Address.ToString();
                }
                if (pr.Options != null)
                {
                    ttl = pr.Options.Ttl;
                }
                e.Add("status", status);
                e.Add("address", replyAddress);
                e.Add("roundtripTime", pr.RoundtripTime);
                e.Add("ttl", ttl);
                reply.Add(e);
            }
            entry.Add("replyList", reply);
            return JsonConvert.SerializeObject(entry, Formatting.Indented);
        }
        /// <summary>
        /// Sends count echo requests in sequence, each waiting up to timeout milliseconds.
        /// ReplyList keeps every reply in send order, while the round-trip figures come only from
        /// successful replies. With count zero or less nothing is sent, and the result reports
        /// failure with 100 percent loss and an empty message.
        /// </summary>
        public static PingEntry Ping(string hostname, int timeout, int count, int bufferSize)
        {
            Ping ping = new Ping();
            PingOptions options = new PingOptions();
            // DontFragment asks the network not to split the packet, so a bufferSize too large for
            // the path yields a failed reply rather than fragments. The random payload is filled
            // once and reused for every probe.
            options.DontFragment = true;
            byte[] buffer = new byte[bufferSize];
            new Random().NextBytes(buffer);
            List<PingReply> replyList = new List<PingReply>();
            int sentCount = 0;
            int recvCount = 0;
            int lostCount = 0;
            long total = 0;
            long min = 0;
            long max = 0;
            string message = "";
            try
            {
                for (int i = 0; i < count; i++)
                {
                    // sentCount is raised before Send, so a probe whose Send throws counts as sent
                    // but is neither lost nor in ReplyList.
                    sentCount++;
                    PingReply reply = ping.Send(hostname, timeout, buffer, options);
                    replyList.Add(reply);
                    if (reply.Status == IPStatus.Success)
                    {
                        recvCount++;
                        // The first reply sets min, since 0 ms is a real sample; zero doubles as "no
                        // sample yet" for max alone.
                        if (recvCount == 1 || reply.RoundtripTime < min)
                        {
                            min = reply.RoundtripTime;
                        }
                        if (max == 0 || reply.RoundtripTime > max)
                        {
                            max = reply.RoundtripTime;
                        }
                        total += reply.RoundtripTime;
                    }
                    else
                    {
                        lostCount++;
                    }
                }
            }
            catch (Exception e)
            {
                // An exception ends the probe loop early. The tallies gathered so far are kept,
                // and only the message records the error.
                if (e.InnerException != null && !String.IsNullOrEmpty(e.InnerException.Message))
                {
                    message = e.InnerException.Message;
                }
                if (String.IsNullOrEmpty(message))
                {
                    message = e.Message;
                }
            }
            finally
            {
                ping.Dispose();
            }
            bool successFlg = recvCount > 0;
            long avg = 0;
            int packetLoss = 0;
            if (successFlg)
            {
                // Both divisions are integer ones, and sentCount is at least 1 here. Example: 3
                // sent and 2 received at 10 and 15 ms give total 25, avg 25 / 2 = 12, and loss 100
                // - 200 / 3 = 100 - 66 = 34 percent.
                avg = total / recvCount;
                packetLoss = 100 - recvCount * 100 / sentCount;
            }
            else
            {
                // With no success, the message becomes the status of the last reply, overwriting
                // any exception text whenever a reply was recorded. With an empty list it keeps
                // the exception text or stays empty.
                foreach (PingReply reply in replyList)
                {
                    message = reply.Status.ToString();
                }
                packetLoss = 100;
            }
            return new PingEntry()
            {
                Hostname = hostname,
                BufferSize = bufferSize,
                SentCount = sentCount,
                RecvCount = recvCount,
                LostCount = lostCount,
                ReplyList = replyList,
                Min = min,
                Max = max,
                Avg = avg,
                Total = total,
                PacketLoss = packetLoss,
                SuccessFlg = successFlg,
                Message = message
            };
        }
        /// <summary>
        /// Tracert is an iterator, so nothing is sent and its argument checks don't run until
        /// FormatTrace enumerates it. Both ArgumentException and the network waits therefore
        /// surface inside FormatTrace.
        /// </summary>
        public static string TracerouteToFormattedString(string address, int timeout, int maxHops)
        {
            return FormatTrace(address, maxHops, Tracert(address, timeout, maxHops));
        }
        /// <summary>
        /// Probes with TTL 1, 2, 3 and so on, yielding each hop's entry as soon as its reply
        /// arrives. As an iterator body it runs only during enumeration. Stopping the enumeration
        /// early still disposes the Ping through the using block.
        /// </summary>
        public static IEnumerable<TracertEntry> Tracert(string address, int timeout, int maxHops)
        {
            if (maxHops < 1)
            {
                throw new ArgumentException("Max hops can't be lower than 1.");
            }
            if (timeout < 1)
            {
                throw new ArgumentException("Timeout value must be higher than 0.");
            }

            using (var pinger = new Ping())
            {
                var pingOptions = new PingOptions(1, true);
                var pingReplyTime = new Stopwatch();

                PingReply reply;
                do
                {
                    // The stopwatch times the whole Send, including any timeout wait, so ReplyTime
                    // is wall time and not the reply's RoundtripTime. It accumulates across Start
                    // and Stop, which is why it is Reset after each hop.
                    pingReplyTime.Start();
                    reply = pinger.Send(address, timeout, new byte[1], pingOptions);
                    pingReplyTime.Stop();

                    string hostname = string.Empty, replyHost = string.Empty;
                    // Hostname receives this machine's own DNS name, and RepliedHostname the
                    // reverse lookup of the hop's address. A SocketException leaves whatever
                    // wasn't set yet empty, so Hostname can be filled while RepliedHostname is
                    // not.
                    if (reply.Address != null)
                    {
                        try
                        {
                            hostname = Dns.GetHostEntry(Dns.GetHostName()).HostName;
                            replyHost = Dns.GetHostEntry(reply.Address).HostName;
                        }
                        catch (SocketException)
                        {
                            // unknown host
                        }
                    }

                    yield return new TracertEntry()
                    {
                        HopID = pingOptions.Ttl,
                        Address = (reply.Address == null ? "N/A" : reply.Address.ToString()),
                        Hostname = hostname,
                        RepliedHostname = replyHost,
                        ReplyTime = pingReplyTime.ElapsedMilliseconds,
                        ReplyStatus = reply.Status
                    };

                    // Only TtlExpired, from an intermediate router, and TimedOut, from a silent
                    // hop, continue the walk. Success, unreachable and every other status end it
                    // after that hop's entry was yielded.
                    if (reply.Status != IPStatus.TtlExpired && reply.Status != IPStatus.TimedOut)
                    {
                        break;
                    }

                    // TTL grows only after the yield, so HopID equals the TTL of the probe it
                    // reports. With maxHops 3 the probes use TTL 1, 2 and 3; TTL then becomes 4
                    // and the loop condition stops.
                    pingOptions.Ttl++;
                    pingReplyTime.Reset();

                } while (reply.Status != IPStatus.Success && pingOptions.Ttl <= maxHops);
            }
        }
        /// <summary>
        /// On success it prints one line per recorded reply, failed ones included, numbered from 1
        /// in send order. Its time figure is Total, the sum of successful round trips, not elapsed
        /// time. On failure only the host and Message appear.
        /// </summary>
        public static string FormatDetail(PingEntry pingEntry)
        {
            String message = "";
            if (pingEntry.SuccessFlg)
            {
                message += String.Format("PING {0} {1} bytes of data.{2}",
                    pingEntry.Hostname, pingEntry.BufferSize, Environment.NewLine);
                int i = 1;
                foreach (PingReply pr in pingEntry.ReplyList)
                {
                    message += String.Format("{0} bytes from {1} icmp_seq={2} ms ttl={3} time={4}ms{5}",
                        pr.Buffer.Length, pr.Address, (i++), pr.Options != null ? pr.Options.Ttl : 0, pr.RoundtripTime, Environment.NewLine);
                }
                message += String.Format("--- {0} ping statistics ---{1}", pingEntry.Hostname, Environment.NewLine);
                message += String.Format("{0} packets transmitted, {1} received, {2}% packet loss, time {3}ms{4}",
                    pingEntry.SentCount, pingEntry.RecvCount, pingEntry.PacketLoss, pingEntry.Total, Environment.NewLine);
                message += String.Format("rtt min/ avg / max = {0} / {1} / {2} m",
                    pingEntry.Min, pingEntry.Avg, pingEntry.Max);
            }
            else
            {
                message += String.Format("ping: {0}: {1}", pingEntry.Hostname, pingEntry.Message);
            }
            return message;
        }
        /// <summary>
        /// Same layout as FormatDetail, without the per-reply lines.
        /// </summary>
        public static string FormatSimple(PingEntry pingEntry)
        {
            String message = "";
            if (pingEntry.SuccessFlg)
            {
                message += String.Format("PING {0} {1} bytes of data.{2}",
                    pingEntry.Hostname, pingEntry.BufferSize, Environment.NewLine);
                message += String.Format("{0} packets transmitted, {1} received, {2}% packet loss, time {3}ms{4}",
                    pingEntry.SentCount, pingEntry.RecvCount, pingEntry.PacketLoss, pingEntry.Total, Environment.NewLine);
                message += String.Format("rtt min/ avg / max = {0} / {1} / {2} m",
                    pingEntry.Min, pingEntry.Avg, pingEntry.Max);
            }
            else
            {
                message += String.Format("ping: {0}: {1}", pingEntry.Hostname, pingEntry.Message);
            }
            return message;
        }
        /// <summary>
        /// Lines follow hop order, each showing the stopwatch time, the reverse-resolved name
        /// (empty when unknown) and the address or N/A.
        /// </summary>
        public static string FormatTrace(string address, int maxHops, IEnumerable<TracertEntry> tracertEntry)
        {
            var message = String.Format("Traceroute to {0}, {1} hops max{2}",
                address, maxHops, Environment.NewLine);
            foreach (TracertEntry te in tracertEntry)
            {
                message += String.Format("{0}: {1}ms {2} {3} {4}{5}",
                    te.HopID, te.ReplyTime, te.RepliedHostname, te.Address, te.ReplyStatus, Environment.NewLine);
            }
            message += "Traceroute completed.";
            return message;
        }
    }
    /// <summary>
    /// Min, Max, Avg and Total are milliseconds over successful replies only and stay 0 when none
    /// succeeded. PacketLoss is an integer percent from 0 to 100.
    /// </summary>
    public class PingEntry
    {
        public string Hostname { get; set; }
        public int BufferSize { get; set; }
        public int SentCount { get; set; }
        public int RecvCount { get; set; }
        public int LostCount { get; set; }
        public List<PingReply> ReplyList { get; set; }
        public long Min { get; set; }
        public long Max { get; set; }
        public long Avg { get; set; }
        public long Total { get; set; }
        public int PacketLoss { get; set; }
        public bool SuccessFlg { get; set; }
        public string Message { get; set; }
        public PingEntry()
        {
        }
    }
    /// <summary>
    /// HopID is the TTL used for the probe, and ReplyTime is the stopwatch milliseconds around its
    /// Send.
    /// </summary>
    public class TracertEntry
    {
        public int HopID { get; set; }
        public string Address { get; set; }
        public string Hostname { get; set; }
        public string RepliedHostname { get; set; }
        public long ReplyTime { get; set; }
        public IPStatus ReplyStatus { get; set; }
        public TracertEntry()
        {
        }
    }
}
