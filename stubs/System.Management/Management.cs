// Stand-in for the queried machine's WMI service, which this machine lacks (Mono's System.Management
// throws NotImplementedException from ManagementScope.Connect on). Every server answers from one
// JSON repository, the file that the WMI_REPOSITORY environment variable names: class name to
// instances, property to value, where an array of numbers is a uint8 array (byte[]) and one of text a
// string[]. It evaluates the WQL it is given: SELECT * or a list of properties
// FROM a class, with an optional WHERE of comparisons joined by AND. Only the members that QuaraLin
// calls are here.
using Newtonsoft.Json.Linq;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management
{
    public enum ImpersonationLevel
    {
        Impersonate = 3
    }

    public enum AuthenticationLevel
    {
        PacketPrivacy = 6
    }

    public class ConnectionOptions
    {
        public ImpersonationLevel Impersonation { get; set; }
        public AuthenticationLevel Authentication { get; set; }
        public bool EnablePrivileges { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public string Authority { get; set; }
        public TimeSpan Timeout { get; set; }
    }

    public class ManagementException : SystemException
    {
        internal ManagementException(string message) : base(message)
        {
        }
    }

    public class ManagementScope
    {
        public ManagementScope(string path) : this(path, new ConnectionOptions())
        {
        }

        /// <summary>
        /// Path and options are ignored, so every scope, whatever machine, namespace or credentials
        /// it names, reads the one repository on Connect; System.Management connects to the machine
        /// and namespace in the path with the given options.
        /// </summary>
        public ManagementScope(string path, ConnectionOptions options)
        {
        }

        public bool IsConnected { get; private set; }

        internal JObject Repository { get; private set; }

        public void Connect()
        {
            string file = Environment.GetEnvironmentVariable("WMI_REPOSITORY");
            if (string.IsNullOrEmpty(file) || !File.Exists(file))
            {
                throw new ManagementException("The RPC server is unavailable: no WMI repository at WMI_REPOSITORY.");
            }
            Repository = JObject.Parse(File.ReadAllText(file));
            IsConnected = true;
        }
    }

    public class ObjectQuery
    {
        public ObjectQuery(string queryString)
        {
            QueryString = queryString;
        }

        public string QueryString { get; private set; }
    }

    public class EnumerationOptions
    {
        public bool Rewindable { get; set; }
        public bool ReturnImmediately { get; set; }
    }

    public class PropertyData
    {
        internal PropertyData(string name, object value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; private set; }
        public object Value { get; private set; }

        public bool IsArray
        {
            get { return Value is Array; }
        }
    }

    public class ManagementObject : IDisposable
    {
        internal ManagementObject(List<PropertyData> properties)
        {
            Properties = properties;
        }

        public List<PropertyData> Properties { get; private set; }

        /// <summary>
        /// Names match without case, as in WMI; a property the instance lacks throws.
        /// </summary>
        public object this[string propertyName]
        {
            get
            {
                var property = Properties.FirstOrDefault(p => string.Equals(p.Name, propertyName, StringComparison.OrdinalIgnoreCase));
                if (property == null)
                {
                    throw new ManagementException("Not found");
                }
                return property.Value;
            }
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementObject> objects;

        internal ManagementObjectCollection(List<ManagementObject> objects)
        {
            this.objects = objects;
        }

        public IEnumerator GetEnumerator()
        {
            return objects.GetEnumerator();
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private static readonly Regex SelectPattern = new Regex(
            @"^\s*SELECT\s+(?<props>\*|\w+(\s*,\s*\w+)*)\s+FROM\s+(?<cls>\w+)(\s+WHERE\s+(?<where>.+?))?\s*$",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private static readonly Regex ConditionPattern = new Regex(
            @"\G\s*(?<prop>\w+)\s*(?<op><>|<=|>=|=|<|>)\s*(?<value>'[^']*'|""[^""]*""|[-+.\w]+)\s*(AND\s+|$)",
            RegexOptions.IgnoreCase);

        private readonly ManagementScope scope;
        private readonly ObjectQuery query;

        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query)
        {
            this.scope = scope;
            this.query = query;
        }

        /// <summary>
        /// The options are ignored and Get evaluates the whole query before returning, whereas
        /// System.Management with ReturnImmediately hands back the collection before the results
        /// arrive.
        /// </summary>
        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query, EnumerationOptions options)
            : this(scope, query)
        {
        }

        public ManagementObjectCollection Get()
        {
            Match select = SelectPattern.Match(query.QueryString);
            if (!select.Success)
            {
                throw new ManagementException("Invalid query");
            }
            var instances = scope.Repository.GetValue(select.Groups["cls"].Value, StringComparison.OrdinalIgnoreCase) as JArray;
            if (instances == null)
            {
                throw new ManagementException("Invalid class");
            }
            var conditions = new List<Match>();
            string where = select.Groups["where"].Value;
            for (int at = 0; at < where.Length; at += conditions.Last().Length)
            {
                Match condition = ConditionPattern.Match(where, at);
                if (!condition.Success)
                {
                    throw new ManagementException("Invalid query");
                }
                conditions.Add(condition);
            }
            string[] selected = select.Groups["props"].Value.Split(',').Select(p => p.Trim()).ToArray();

            var result = new List<ManagementObject>();
            foreach (JObject instance in instances)
            {
                if (conditions.All(c => Holds(instance, c)))
                {
                    result.Add(new ManagementObject((selected[0] == "*" ? instance.Properties().Select(p => p.Name) : selected)
                        .Select(name => new PropertyData(name, ToValue(Property(instance, name)))).ToList()));
                }
            }
            return new ManagementObjectCollection(result);
        }

        private static JToken Property(JObject instance, string name)
        {
            JToken value;
            if (!instance.TryGetValue(name, StringComparison.OrdinalIgnoreCase, out value))
            {
                throw new ManagementException("Invalid query");
            }
            return value;
        }

        /// <summary>
        /// A null property matches nothing. Numbers compare as numbers, anything else as text
        /// without case.
        /// </summary>
        private static bool Holds(JObject instance, Match condition)
        {
            JToken property = Property(instance, condition.Groups["prop"].Value);
            if (property.Type == JTokenType.Null)
            {
                return false;
            }
            string literal = condition.Groups["value"].Value;
            if (literal[0] == '\'' || literal[0] == '"')
            {
                literal = literal.Substring(1, literal.Length - 2);
            }
            decimal left, right;
            int order = decimal.TryParse(property.ToString(), out left) && decimal.TryParse(literal, out right)
                ? left.CompareTo(right)
                : string.Compare(property.ToString(), literal, StringComparison.OrdinalIgnoreCase);
            switch (condition.Groups["op"].Value)
            {
                case "=": return order == 0;
                case "<>": return order != 0;
                case "<": return order < 0;
                case ">": return order > 0;
                case "<=": return order <= 0;
                default: return order >= 0;
            }
        }

        private static object ToValue(JToken token)
        {
            if (token.Type == JTokenType.Array)
            {
                return token.First != null && token.First.Type == JTokenType.Integer
                    ? (object)token.Select(t => (byte)t).ToArray() : token.Select(t => (string)t).ToArray();
            }
            return (token as JValue).Value;
        }

        public void Dispose()
        {
        }
    }
}
