// Stand-in for the SNMP library that the package registry here does not serve: a v1/v2c manager
// that sends GET and GETNEXT requests over UDP in BER (RFC 1157, RFC 3416, X.690) and reads the
// agent's responses, holding only the members that BrameVo calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Lextm.SharpSnmpLib.Messaging
{
    public enum WalkMode
    {
        WithinSubtree
    }

    public sealed class TimeoutException : System.TimeoutException
    {
        internal TimeoutException(int timeout)
            : base(string.Format("Request timed out after {0}-ms.", timeout))
        {
        }
    }

    public static class Messenger
    {
        private const byte SequenceTag = 0x30;
        private const byte GetRequestPdu = 0xA0;
        private const byte GetNextRequestPdu = 0xA1;
        private const int NoSuchName = 2;

        // RFC 3416's error-status values, in order.
        private static readonly string[] ErrorStatusNames = {
            "noError", "tooBig", "noSuchName", "badValue", "readOnly", "genErr", "noAccess",
            "wrongType", "wrongLength", "wrongEncoding", "wrongValue", "noCreation",
            "inconsistentValue", "resourceUnavailable", "commitFailed", "undoFailed",
            "authorizationError", "notWritable", "inconsistentName" };

        private static int requestCounter = new Random().Next(1 << 30);

        public static IList<Variable> Get(VersionCode version, IPEndPoint endpoint, OctetString community,
            IList<Variable> variables, int timeout)
        {
            int errorStatus;
            var result = Request(GetRequestPdu, version, endpoint, community, variables, timeout, out errorStatus);
            ThrowOnError(errorStatus);
            return result;
        }

        /// <summary>
        /// GETNEXT from table on, adding each variable under it to list, until one falls outside,
        /// a v2c agent answers endOfMibView or a v1 agent noSuchName. Returns how many were added.
        /// </summary>
        public static int Walk(VersionCode version, IPEndPoint endpoint, OctetString community,
            ObjectIdentifier table, IList<Variable> list, int timeout, WalkMode mode)
        {
            int found = 0;
            var current = table;
            while (true)
            {
                int errorStatus;
                var next = Request(GetNextRequestPdu, version, endpoint, community,
                    new List<Variable> { new Variable(current) }, timeout, out errorStatus);
                if (version == VersionCode.V1 && errorStatus == NoSuchName)
                {
                    return found;
                }
                ThrowOnError(errorStatus);
                if (next[0].Data.TypeCode == SnmpType.EndOfMibView || !next[0].Id.IsUnder(table))
                {
                    return found;
                }
                list.Add(next[0]);
                found++;
                current = next[0].Id;
            }
        }

        private static void ThrowOnError(int errorStatus)
        {
            if (errorStatus != 0)
            {
                string name = errorStatus < ErrorStatusNames.Length ? ErrorStatusNames[errorStatus] : "unknown";
                // A nonzero error-status throws a plain Exception here, while SharpSnmpLib's
                // Messenger throws its ErrorException carrying the response; only the message
                // names the status, as in "Error in response: noSuchName (2)".
                throw new Exception(string.Format("Error in response: {0} ({1})", name, errorStatus));
            }
        }

        private static IList<Variable> Request(byte pduType, VersionCode version, IPEndPoint endpoint,
            OctetString community, IList<Variable> variables, int timeout, out int errorStatus)
        {
            int requestId = Interlocked.Increment(ref requestCounter);
            byte[] bindings = Tlv(SequenceTag, variables.Select(v =>
                Tlv(SequenceTag, Tlv((byte)SnmpType.ObjectIdentifier, EncodeOid(v.Id.Arcs)), Tlv((byte)SnmpType.Null))).ToArray());
            byte[] message = Tlv(SequenceTag,
                Integer((int)version),
                Tlv((byte)SnmpType.OctetString, community.Raw),
                Tlv(pduType, Integer(requestId), Integer(0), Integer(0), bindings));

            using (var socket = new Socket(endpoint.AddressFamily, SocketType.Dgram, ProtocolType.Udp))
            {
                socket.SendTo(message, endpoint);
                DateTime deadline = DateTime.UtcNow.AddMilliseconds(timeout);
                byte[] buffer = new byte[65535];
                while (true)
                {
                    int left = (int)(deadline - DateTime.UtcNow).TotalMilliseconds;
                    if (left <= 0)
                    {
                        throw new TimeoutException(timeout);
                    }
                    socket.ReceiveTimeout = left;
                    EndPoint from = endpoint;
                    try
                    {
                        socket.ReceiveFrom(buffer, ref from);
                    }
                    catch (SocketException e) when (e.SocketErrorCode == SocketError.TimedOut || e.SocketErrorCode == SocketError.WouldBlock)
                    {
                        throw new TimeoutException(timeout);
                    }

                    // message: version, community, PDU; PDU: request-id, error-status,
                    // error-index, variable bindings.
                    int pos = 0;
                    byte tag;
                    var fields = Children(Read(buffer, ref pos, out tag));
                    var pdu = Children(fields[2].Item2);
                    if (SnmpValue.Signed(pdu[0].Item2) != requestId)
                    {
                        continue;
                    }
                    errorStatus = (int)SnmpValue.Signed(pdu[1].Item2);
                    return Children(pdu[3].Item2).Select(binding =>
                    {
                        var pair = Children(binding.Item2);
                        return new Variable(new ObjectIdentifier(DecodeOid(pair[0].Item2)), Decode(pair[1].Item1, pair[1].Item2));
                    }).ToList();
                }
            }
        }

        private static ISnmpData Decode(byte tag, byte[] content)
        {
            switch ((SnmpType)tag)
            {
                case SnmpType.OctetString:
                    return new OctetString(content);
                case SnmpType.ObjectIdentifier:
                    return new ObjectIdentifier(DecodeOid(content));
                default:
                    // Every type but OCTET STRING and OBJECT IDENTIFIER becomes a generic
                    // SnmpValue here, where the library builds a class of its own for each, such
                    // as Integer32 or TimeTicks.
                    return new SnmpValue(Enum.IsDefined(typeof(SnmpType), (int)tag) ? (SnmpType)tag : SnmpType.Unknown, content);
            }
        }

        private static byte[] Tlv(byte tag, params byte[][] parts)
        {
            byte[] content = parts.SelectMany(p => p).ToArray();
            // A length under 128 takes one byte; a longer one is 0x80 plus the count of the bytes
            // that follow with it, high first.
            var length = new List<byte> { (byte)content.Length };
            if (content.Length >= 0x80)
            {
                length.Clear();
                for (int n = content.Length; n > 0; n >>= 8)
                {
                    length.Insert(0, (byte)n);
                }
                length.Insert(0, (byte)(0x80 | length.Count));
            }
            return new[] { tag }.Concat(length).Concat(content).ToArray();
        }

        /// <summary>
        /// Two's complement in the fewest bytes: 0 gives 00, 128 gives 00 80, -1 gives FF.
        /// </summary>
        private static byte[] Integer(long value)
        {
            var bytes = new List<byte>();
            do
            {
                bytes.Insert(0, (byte)value);
                value >>= 8;
            } while (!((value == 0 && bytes[0] < 0x80) || (value == -1 && bytes[0] >= 0x80)));
            return Tlv((byte)SnmpType.Integer32, bytes.ToArray());
        }

        /// <summary>
        /// The first two arcs share one value (40 * first + second); each value is written in
        /// base 128, high groups first, with the top bit set on all but the last byte.
        /// </summary>
        private static byte[] EncodeOid(uint[] arcs)
        {
            var bytes = new List<byte>();
            foreach (uint arc in new[] { arcs[0] * 40 + arcs[1] }.Concat(arcs.Skip(2)))
            {
                var group = new List<byte> { (byte)(arc & 0x7F) };
                for (uint rest = arc >> 7; rest > 0; rest >>= 7)
                {
                    group.Insert(0, (byte)(0x80 | (rest & 0x7F)));
                }
                bytes.AddRange(group);
            }
            return bytes.ToArray();
        }

        private static uint[] DecodeOid(byte[] content)
        {
            var arcs = new List<uint>();
            uint value = 0;
            foreach (byte b in content)
            {
                value = (value << 7) | (uint)(b & 0x7F);
                if (b < 0x80)
                {
                    arcs.Add(value);
                    value = 0;
                }
            }
            if (arcs.Count == 0)
            {
                return new uint[0];
            }
            uint first = Math.Min(arcs[0] / 40, 2);
            arcs.Insert(1, arcs[0] - first * 40);
            arcs[0] = first;
            return arcs.ToArray();
        }

        /// <summary>
        /// Reads one tag, length and content at pos and moves pos past it.
        /// </summary>
        private static byte[] Read(byte[] data, ref int pos, out byte tag)
        {
            tag = data[pos++];
            int length = data[pos++];
            if (length >= 0x80)
            {
                int count = length & 0x7F;
                length = 0;
                for (int i = 0; i < count; i++)
                {
                    length = (length << 8) | data[pos++];
                }
            }
            byte[] content = new byte[length];
            Array.Copy(data, pos, content, 0, length);
            pos += length;
            return content;
        }

        private static List<Tuple<byte, byte[]>> Children(byte[] content)
        {
            var children = new List<Tuple<byte, byte[]>>();
            for (int pos = 0; pos < content.Length;)
            {
                byte tag;
                byte[] child = Read(content, ref pos, out tag);
                children.Add(Tuple.Create(tag, child));
            }
            return children;
        }
    }
}
