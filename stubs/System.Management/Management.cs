//
//  Stand-in for WMI (System.Management and the WMI service behind it), which exist on Windows
//  alone. It answers from a repository: the text file named by the WMI_REPOSITORY environment
//  variable, read at each query, with one instance a line:
//
//      namespace|Class|Property=value|Property=value...
//
//  Blank lines and lines that begin with '#' are skipped. Without the variable the repository
//  is empty. Names and string values compare without regard to case, as in WMI.
//
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementException : Exception
    {
        public ManagementException(string message) : base(message)
        {
        }
    }

    public class ManagementScope
    {
        internal string NameSpace;

        public ManagementScope(string path)
        {
            NameSpace = path;
        }
    }

    public class ManagementPath
    {
        internal string ClassName;

        public ManagementPath(string path)
        {
            ClassName = path;
        }
    }

    public class ObjectGetOptions
    {
    }

    public class ManagementObject
    {
        internal string NameSpace;
        internal string ClassName;
        internal Dictionary<string, string> Properties = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public object this[string propertyName]
        {
            get { return Properties[propertyName]; }
        }
    }

    public class ManagementObjectCollection : IEnumerable<ManagementObject>
    {
        private readonly List<ManagementObject> objects;

        internal ManagementObjectCollection(List<ManagementObject> objects)
        {
            this.objects = objects;
        }

        public int Count
        {
            get { return objects.Count; }
        }

        public IEnumerator<ManagementObject> GetEnumerator()
        {
            return objects.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>
        /// Reads the repository and returns the instances of the class in the namespace whose
        /// properties hold every one of the given values.
        /// </summary>
        internal static ManagementObjectCollection Select(string nameSpace, string className,
            IList<KeyValuePair<string, string>> conditions)
        {
            List<ManagementObject> all = new List<ManagementObject>();
            string file = Environment.GetEnvironmentVariable("WMI_REPOSITORY");
            if (!string.IsNullOrEmpty(file))
            {
                foreach (string line in File.ReadAllLines(file))
                {
                    if (line.Trim().Length == 0 || line.TrimStart().StartsWith("#"))
                        continue;
                    string[] fields = line.Split('|');
                    ManagementObject instance = new ManagementObject { NameSpace = fields[0], ClassName = fields[1] };
                    foreach (string field in fields.Skip(2))
                    {
                        int equals = field.IndexOf('=');
                        instance.Properties[field.Substring(0, equals)] = field.Substring(equals + 1);
                    }
                    all.Add(instance);
                }
            }

            // A namespace exists when a line names it or a namespace below it.
            if (!all.Any(o => o.NameSpace.Equals(nameSpace, StringComparison.OrdinalIgnoreCase)
                    || o.NameSpace.StartsWith(nameSpace + "\\", StringComparison.OrdinalIgnoreCase)))
                throw new ManagementException("Invalid namespace");

            return new ManagementObjectCollection(all.Where(o =>
                o.NameSpace.Equals(nameSpace, StringComparison.OrdinalIgnoreCase)
                && o.ClassName.Equals(className, StringComparison.OrdinalIgnoreCase)
                && conditions.All(c => o.Properties.TryGetValue(c.Key, out string value)
                    && value.Equals(c.Value, StringComparison.OrdinalIgnoreCase))).ToList());
        }
    }

    public class ManagementClass
    {
        private readonly ManagementScope scope;
        private readonly ManagementPath path;

        public ManagementClass(ManagementScope scope, ManagementPath path, ObjectGetOptions options)
        {
            this.scope = scope;
            this.path = path;
        }

        public ManagementObjectCollection GetInstances()
        {
            return ManagementObjectCollection.Select(scope.NameSpace, path.ClassName,
                new List<KeyValuePair<string, string>>());
        }
    }

    public class ManagementObjectSearcher
    {
        // One condition: a property name, '=' and a number or a quoted string in which \' and \\
        // stand for ' and \.
        private const string Condition = @"(?<property>\w+)\s*=\s*(?:(?<value>\d+)|'(?<value>(?:[^'\\]|\\.)*)')";

        private static readonly Regex Query = new Regex(
            @"^\s*select\s+\*\s+from\s+(?<class>\w+)(?:\s+where\s+" + Condition + @"(?:\s+and\s+" + Condition + @")*)?\s*$",
            RegexOptions.IgnoreCase);

        private readonly string scope;
        private readonly string queryString;

        public ManagementObjectSearcher(string scope, string queryString)
        {
            this.scope = scope;
            this.queryString = queryString;
        }

        public ManagementObjectCollection Get()
        {
            Match match = Query.Match(queryString);
            if (!match.Success)
                throw new ManagementException("Invalid query");

            // Each group holds one capture a condition, in the order of the query.
            CaptureCollection values = match.Groups["value"].Captures;
            List<KeyValuePair<string, string>> conditions = match.Groups["property"].Captures
                .Select((p, i) => new KeyValuePair<string, string>(p.Value, Regex.Replace(values[i].Value, @"\\(.)", "$1")))
                .ToList();
            return ManagementObjectCollection.Select(scope, match.Groups["class"].Value, conditions);
        }
    }
}

namespace System.Management.Instrumentation
{
    // Program.cs imports this namespace and uses nothing from it.
    internal static class Unused
    {
    }
}
