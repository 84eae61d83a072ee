// Stand-in for the SNMP library that the package registry here does not serve: the data types of
// an SNMP v1/v2c manager, written from SNMP's specifications (RFC 1157, RFC 3416, X.690's BER) and
// holding only the members that BrameVo calls.
using System;
using System.Linq;
using System.Net;
using System.Text;

namespace Lextm.SharpSnmpLib
{
    /// <summary>
    /// The BER tags of the values that an agent answers; Unknown stands for any other tag.
    /// </summary>
    public enum SnmpType
    {
        Integer32 = 0x02,
        OctetString = 0x04,
        Null = 0x05,
        ObjectIdentifier = 0x06,
        IPAddress = 0x40,
        Counter32 = 0x41,
        Gauge32 = 0x42,
        TimeTicks = 0x43,
        Opaque = 0x44,
        Counter64 = 0x46,
        NoSuchObject = 0x80,
        NoSuchInstance = 0x81,
        EndOfMibView = 0x82,
        Unknown = 0xFFFF
    }

    /// <summary>
    /// The value of the version field in a message: 0 for v1, 1 for v2c.
    /// </summary>
    public enum VersionCode
    {
        V1 = 0,
        V2 = 1
    }

    public interface ISnmpData
    {
        SnmpType TypeCode { get; }
    }

    public sealed class Variable
    {
        public Variable(ObjectIdentifier id) : this(id, new SnmpValue(SnmpType.Null, new byte[0]))
        {
        }

        public Variable(ObjectIdentifier id, ISnmpData data)
        {
            Id = id;
            Data = data;
        }

        public ObjectIdentifier Id { get; private set; }

        public ISnmpData Data { get; private set; }
    }

    public sealed class ObjectIdentifier : ISnmpData
    {
        internal ObjectIdentifier(uint[] arcs)
        {
            Arcs = arcs;
        }

        public ObjectIdentifier(string dotted) : this(dotted.Split('.').Select(uint.Parse).ToArray())
        {
        }

        internal uint[] Arcs { get; private set; }

        public SnmpType TypeCode
        {
            get { return SnmpType.ObjectIdentifier; }
        }

        /// <summary>
        /// True when this identifier lies strictly below root, e.g. 1.3.6.1.2.1.1.1.0 under
        /// 1.3.6.1.2.1.1.
        /// </summary>
        internal bool IsUnder(ObjectIdentifier root)
        {
            return Arcs.Length > root.Arcs.Length && root.Arcs.SequenceEqual(Arcs.Take(root.Arcs.Length));
        }

        public override string ToString()
        {
            return string.Join(".", Arcs);
        }
    }

    public sealed class OctetString : ISnmpData
    {
        /// <summary>
        /// Shared by every instance, for text in and text out.
        /// </summary>
        public static Encoding DefaultEncoding { get; set; } = Encoding.UTF8;

        internal OctetString(byte[] raw)
        {
            Raw = raw;
        }

        public OctetString(string text) : this(DefaultEncoding.GetBytes(text))
        {
        }

        internal byte[] Raw { get; private set; }

        public SnmpType TypeCode
        {
            get { return SnmpType.OctetString; }
        }

        public override string ToString()
        {
            return DefaultEncoding.GetString(Raw);
        }
    }

    /// <summary>
    /// Every other type an agent answers: the numbers, addresses, opaque bytes and the v2c
    /// exception markers, kept as their BER contents and printed by type.
    /// </summary>
    internal sealed class SnmpValue : ISnmpData
    {
        private readonly byte[] raw;

        internal SnmpValue(SnmpType type, byte[] raw)
        {
            TypeCode = type;
            this.raw = raw;
        }

        public SnmpType TypeCode { get; private set; }

        public override string ToString()
        {
            switch (TypeCode)
            {
                case SnmpType.Integer32:
                    return Signed(raw).ToString();
                case SnmpType.Counter32:
                case SnmpType.Gauge32:
                case SnmpType.Counter64:
                    return Unsigned().ToString();
                case SnmpType.TimeTicks:
                    // Hundredths of a second, printed as a TimeSpan: 150 gives 00:00:01.5000000.
                    return TimeSpan.FromTicks((long)Unsigned() * 100000).ToString();
                case SnmpType.IPAddress:
                    return new IPAddress(raw).ToString();
                case SnmpType.Opaque:
                case SnmpType.Unknown:
                    return BitConverter.ToString(raw);
                default:
                    return TypeCode.ToString();
            }
        }

        internal static long Signed(byte[] content)
        {
            return content.Aggregate(content.Length > 0 && content[0] >= 0x80 ? -1L : 0L, (v, b) => (v << 8) | b);
        }

        private ulong Unsigned()
        {
            return raw.Aggregate(0UL, (v, b) => (v << 8) | b);
        }
    }
}
