using Lextm.SharpSnmpLib;
using Lextm.SharpSnmpLib.Messaging;
using System;
using System.Collections.Generic;
using System.Net;

namespace BrameVo
{
    /// <summary>
    /// SNMP get and walk for the request handlers. Each call opens its own socket.
    /// </summary>
    class Snmp
    {
        /// <summary>
        /// Agents and OIDs whose GET failed. While an entry lives, getwalk walks at once.
        /// </summary>
        static TTLCache<string, SnmpCache> getFailures = new TTLCache<string, SnmpCache>(TimeSpan.FromMinutes(10));

        public Variable Snmpget(SnmpRequest request)
        {
            return Messenger.Get(Version(request), EndPoint(request), new OctetString(request.Community),
                new List<Variable> { new Variable(new ObjectIdentifier(request.OidString)) }, request.Timeout)[0];
        }

        /// <summary>
        /// A walk that finds nothing throws, so walkget falls back to the GET for a scalar.
        /// </summary>
        public List<Variable> Snmpwalk(SnmpRequest request)
        {
            List<Variable> list = new List<Variable>();
            Walk(request, list);
            if (list.Count == 0)
            {
                throw new Exception("No variables under " + request.OidString);
            }
            return list;
        }

        /// <summary>
        /// The GET first. When it fails or answers NoSuchObject or NoSuchInstance, the subtree is
        /// walked instead, and an empty walk is a success.
        /// </summary>
        public List<Variable> SnmpgetOnErrorWalk(SnmpRequest request)
        {
            string key = request.IpAddress + ":" + request.Port + "/" + request.OidString;
            List<Variable> list = new List<Variable>();
            SnmpCache cache;
            if (!getFailures.TryGetValue(key, out cache))
            {
                try
                {
                    Variable val = Snmpget(request);
                    if (val.Data.TypeCode != SnmpType.NoSuchObject && val.Data.TypeCode != SnmpType.NoSuchInstance)
                    {
                        return new List<Variable> { val };
                    }
                }
                catch (Exception)
                {
                    // the walk below answers instead.
                }
                cache = new SnmpCache(list);
                cache.fail = true;
                cache.failCount++;
                getFailures.AddOrUpdate(key, cache);
            }
            Walk(request, list);
            return list;
        }

        void Walk(SnmpRequest request, List<Variable> list)
        {
            Messenger.Walk(Version(request), EndPoint(request), new OctetString(request.Community),
                new ObjectIdentifier(request.OidString), list, request.Timeout, WalkMode.WithinSubtree);
        }

        static VersionCode Version(SnmpRequest request)
        {
            // The message carries the version less one: 0 for v1, 1 for v2c.
            return (VersionCode)(request.SnmpVersion - 1);
        }

        static IPEndPoint EndPoint(SnmpRequest request)
        {
            return new IPEndPoint(IPAddress.Parse(request.IpAddress), request.Port);
        }
    }
}
