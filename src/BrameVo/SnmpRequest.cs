namespace BrameVo
{
    /// <summary>
    /// The body of the four SNMP routes. SnmpVersion 1 is SNMP v1 and 2 is v2c. Timeout is in
    /// milliseconds.
    /// </summary>
    internal class SnmpRequest
    {
        public string   CollectId { get; set; } = "";
        public string   IpAddress { get; set; } = "";
        public int      Port { get; set; } = 161;
        public string   Community { get; set; } = "public";
        public int      SnmpVersion { get; set; }
        public string   OidString { get; set; } = "";
        public long     RequestId { get; set; }
        public string   TimeStamp { get; set; } = "";
        public int      Timeout { get; set; }
    }
}
