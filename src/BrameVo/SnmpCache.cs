/*
 * Holds SNMP variables with a failure flag and counter; the list constructor stores the given list
 * itself, not a copy.
 */
using Lextm.SharpSnmpLib;
using System.Collections.Generic;

namespace BrameVo
{
    class SnmpCache
    {
        public bool fail = false;
        public int failCount = 0;
        public List<Variable> cacheData = new List<Variable>();

        public SnmpCache()
        {
        }

        public SnmpCache(List<Variable> data)
        {
            this.cacheData = data;
        }
    }
}
