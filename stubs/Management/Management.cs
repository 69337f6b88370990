// Stand-in for System.Management in the build that runs here: WMI does not work off Windows and no
// OnGuard server can be had. Only the members the Lenel Driver calls, over a small store of WMI
// instances per server: one XML file per server, <server>.xml, in the folder that the ONGUARD_STORE
// environment variable names (by default onguard-store in the temp folder). The file lists the logins
// the server accepts and its instances:
//   <server><login user="lenel" password="secret" />
//     <instance class="Lnl_BadgeType"><ID>1</ID><Name>Visitor</Name><BadgeTypeClass>2</BadgeTypeClass></instance>
//   </server>
// A login with an empty user stands for the current Windows user.
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace System.Management
{
    public class ConnectionOptions
    {
        public string Username { get; set; }

        public string Password { get; set; }
    }

    public class ObjectGetOptions
    {
    }

    public class InvokeMethodOptions
    {
    }

    public class ObjectQuery
    {
        public ObjectQuery(string queryString)
        {
            QueryString = queryString;
        }

        public string QueryString { get; private set; }
    }

    public class ManagementPath
    {
        public ManagementPath(string path)
        {
            Path = path;
        }

        public string Path { get; private set; }

        public override string ToString()
        {
            return Path;
        }
    }

    public class ManagementScope
    {
        private readonly string _server;
        private readonly ConnectionOptions _options;

        /// <summary>
        /// With no path, this scope has no server, so Connect always throws. System.Management's
        /// parameterless scope names the local machine's default namespace instead.
        /// </summary>
        public ManagementScope()
        {
        }

        public ManagementScope(string path, ConnectionOptions options)
        {
            // Only paths shaped \\server\root\OnGuard give a server here. Any other namespace path
            // leaves it null, so Connect throws, whereas System.Management accepts any namespace
            // path.
            Match match = Regex.Match(path, @"^\\\\([^\\]+)\\root\\OnGuard$", RegexOptions.IgnoreCase);
            _server = match.Success ? match.Groups[1].Value : null;
            _options = options ?? new ConnectionOptions();
        }

        public bool IsConnected { get; private set; }

        /// <summary>An unknown server fails as an unreachable one does; unlisted logins are refused.</summary>
        public void Connect()
        {
            if (_server == null || !File.Exists(OnGuardStore.FileOf(_server)))
                throw new COMException("The RPC server is unavailable.", unchecked((int)0x800706BA));
            bool listed = OnGuardStore.Load(_server).Root.Elements("login").Any(login =>
                (string)login.Attribute("user") == (_options.Username ?? "") &&
                (string)login.Attribute("password") == (_options.Password ?? ""));
            if (!listed)
                throw new UnauthorizedAccessException("Access is denied.");
            IsConnected = true;
        }

        internal string Server
        {
            get
            {
                // Every store access through an unconnected scope throws here, whereas
                // System.Management's searches and object operations connect the scope themselves.
                if (!IsConnected)
                    throw new InvalidOperationException("The scope is not connected.");
                return _server;
            }
        }
    }

    public class PropertyData
    {
        private readonly ManagementBaseObject _owner;
        private readonly string _name;

        internal PropertyData(ManagementBaseObject owner, string name)
        {
            _owner = owner;
            _name = name;
        }

        /// <summary>
        /// This property is write-only and accepts any name. In System.Management,
        /// PropertyData.Value can also be read, and a property name the class lacks throws
        /// ManagementException.
        /// </summary>
        public object Value
        {
            set { _owner[_name] = value; }
        }
    }

    public class PropertyDataCollection
    {
        private readonly ManagementBaseObject _owner;

        internal PropertyDataCollection(ManagementBaseObject owner)
        {
            _owner = owner;
        }

        public PropertyData this[string propertyName]
        {
            get { return new PropertyData(_owner, propertyName); }
        }
    }

    public class ManagementBaseObject
    {
        internal readonly Dictionary<string, object> Values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public object this[string propertyName]
        {
            // An unknown property reads as null here, while System.Management throws
            // ManagementException for a property the object lacks.
            get
            {
                object value;
                return Values.TryGetValue(propertyName, out value) ? value : null;
            }
            set { Values[propertyName] = value; }
        }

        public PropertyDataCollection Properties
        {
            get { return new PropertyDataCollection(this); }
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
        private readonly ManagementScope _scope;
        private readonly string _className;

        internal ManagementObject(ManagementScope scope, string className)
        {
            _scope = scope;
            _className = className;
        }

        /// <summary>Binds to the stored instance that a path from Put names.</summary>
        public ManagementObject(ManagementScope scope, ManagementPath path, ObjectGetOptions options)
        {
            _scope = scope;
            // Only paths of the form Class.ID=value are understood, and the instance is read at
            // once, throwing InvalidOperationException if it is missing. System.Management parses
            // any WMI object path with its keys and binds lazily, throwing ManagementException on
            // first access.
            string[] parts = path.Path.Split(new[] { ".ID=" }, StringSplitOptions.None);
            _className = parts[0];
            XElement stored = OnGuardStore.Find(OnGuardStore.Load(scope.Server), _className, "ID", parts[1]).FirstOrDefault();
            if (stored == null)
                throw new InvalidOperationException("Not found: " + path);
            foreach (XElement property in stored.Elements())
                this[property.Name.LocalName] = property.Value;
        }

        public ManagementPath Put()
        {
            return new ManagementPath(OnGuardStore.Put(_scope.Server, _className, Values));
        }

        public void Delete()
        {
            OnGuardStore.Delete(_scope.Server, _className, Convert.ToString(this["ID"], CultureInfo.InvariantCulture));
        }

        public ManagementBaseObject GetMethodParameters(string methodName)
        {
            // Only Lnl_Badge.AssignAccessLevel is known here; System.Management reads a method's
            // parameters from the WMI class definition.
            if (_className != "Lnl_Badge" || methodName != "AssignAccessLevel")
                throw new InvalidOperationException("No method " + methodName + " on " + _className);
            return new ManagementBaseObject();
        }

        /// <summary>AssignAccessLevel: adds the levels in LevelIn, each of which must exist, to the badge.</summary>
        public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParameters, InvokeMethodOptions options)
        {
            GetMethodParameters(methodName);
            OnGuardStore.AssignAccessLevels(_scope.Server, Convert.ToString(this["ID"], CultureInfo.InvariantCulture),
                ((IEnumerable)inParameters["LevelIn"]).Cast<object>().Select(l => Convert.ToString(l, CultureInfo.InvariantCulture)));
            return new ManagementBaseObject();
        }
    }

    public class ManagementClass
    {
        private readonly ManagementScope _scope;
        private readonly string _className;

        public ManagementClass(ManagementScope scope, ManagementPath path, ObjectGetOptions options)
        {
            _scope = scope;
            _className = path.Path;
        }

        public ManagementObject CreateInstance()
        {
            return new ManagementObject(_scope, _className);
        }
    }

    public class ManagementObjectSearcher
    {
        private readonly ManagementScope _scope;
        private readonly ObjectQuery _query;

        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query)
        {
            _scope = scope;
            _query = query;
        }

        /// <summary>Answers SELECT * FROM class [WHERE property = value].</summary>
        public IEnumerable Get()
        {
            // Only SELECT * with at most one equality condition is understood, and the result is a
            // list rather than a ManagementObjectCollection. Full WQL also allows property lists,
            // AND, OR and LIKE.
            Match match = Regex.Match(_query.QueryString,
                @"^\s*SELECT\s+\*\s+FROM\s+(\w+)(?:\s+WHERE\s+(\w+)\s*=\s*(?:'((?:[^'\\]|\\.)*)'|(\S+)))?\s*$",
                RegexOptions.IgnoreCase);
            if (!match.Success)
                throw new InvalidOperationException("Invalid query: " + _query.QueryString);
            string value = match.Groups[3].Success ? Regex.Unescape(match.Groups[3].Value) : match.Groups[4].Value;
            string className = match.Groups[1].Value;

            var result = new List<ManagementObject>();
            foreach (XElement stored in OnGuardStore.Find(OnGuardStore.Load(_scope.Server), className,
                         match.Groups[2].Success ? match.Groups[2].Value : null, value))
            {
                var found = new ManagementObject(_scope, className);
                foreach (XElement property in stored.Elements())
                    found[property.Name.LocalName] = property.Value;
                result.Add(found);
            }
            return result;
        }
    }

    public static class ManagementDateTimeConverter
    {
        public static string ToDmtfDateTime(DateTime date)
        {
            int offset = (int)TimeZoneInfo.Local.GetUtcOffset(date).TotalMinutes;
            return date.ToString("yyyyMMddHHmmss.ffffff", CultureInfo.InvariantCulture) +
                   (offset < 0 ? "-" : "+") + Math.Abs(offset).ToString("000", CultureInfo.InvariantCulture);
        }
    }

    /// <summary>The instances of each server, kept in its XML file.</summary>
    internal static class OnGuardStore
    {
        private static readonly object FileLock = new object();
        private static readonly string[] PersonClasses = { "Lnl_Cardholder", "Lnl_Visitor" };

        internal static string FileOf(string server)
        {
            string folder = Environment.GetEnvironmentVariable("ONGUARD_STORE");
            if (string.IsNullOrEmpty(folder))
                folder = Path.Combine(Path.GetTempPath(), "onguard-store");
            return Path.Combine(folder, server + ".xml");
        }

        internal static XDocument Load(string server)
        {
            lock (FileLock)
                return XDocument.Load(FileOf(server));
        }

        internal static IEnumerable<XElement> Find(XDocument store, string className, string property, string value)
        {
            return store.Root.Elements("instance").Where(i =>
                string.Equals((string)i.Attribute("class"), className, StringComparison.OrdinalIgnoreCase) &&
                (property == null || i.Elements().Any(p => string.Equals(p.Name.LocalName, property, StringComparison.OrdinalIgnoreCase) &&
                                                           string.Equals(p.Value, value, StringComparison.OrdinalIgnoreCase))));
        }

        /// <summary>
        /// Stores a new or changed instance and returns its path. New persons are numbered; a badge
        /// must name a stored person and badge type.
        /// </summary>
        internal static string Put(string server, string className, Dictionary<string, object> values)
        {
            lock (FileLock)
            {
                XDocument store = Load(server);
                var properties = values.Where(v => v.Value != null).ToDictionary(v => v.Key,
                    v => Convert.ToString(v.Value, CultureInfo.InvariantCulture), StringComparer.OrdinalIgnoreCase);

                if (PersonClasses.Contains(className) && !properties.ContainsKey("ID"))
                {
                    // Numbered after the highest ID ever given, so a deleted person's ID is not reused.
                    int id = PersonClasses.SelectMany(c => Find(store, c, null, null))
                        .Select(p => int.Parse(p.Element("ID").Value)).Concat(new[] { (int?)store.Root.Attribute("lastid") ?? 0 }).Max() + 1;
                    store.Root.SetAttributeValue("lastid", id);
                    properties["ID"] = id.ToString(CultureInfo.InvariantCulture);
                }
                if (!properties.ContainsKey("ID"))
                    throw new InvalidOperationException(className + " needs an ID");
                if (className == "Lnl_Badge")
                {
                    string person, type;
                    if (!properties.TryGetValue("PERSONID", out person) ||
                        !PersonClasses.Any(c => Find(store, c, "ID", person).Any()))
                        throw new InvalidOperationException("The badge's person does not exist");
                    if (!properties.TryGetValue("TYPE", out type) || !Find(store, "Lnl_BadgeType", "ID", type).Any())
                        throw new InvalidOperationException("The badge type does not exist");
                }

                Find(store, className, "ID", properties["ID"]).ToList().ForEach(i => i.Remove());
                store.Root.Add(new XElement("instance", new XAttribute("class", className),
                    properties.Select(p => new XElement(p.Key, p.Value))));
                store.Save(FileOf(server));
                return className + ".ID=" + properties["ID"];
            }
        }

        internal static void Delete(string server, string className, string id)
        {
            lock (FileLock)
            {
                XDocument store = Load(server);
                Find(store, className, "ID", id).ToList().ForEach(i => i.Remove());
                // A person's badges go with it.
                if (PersonClasses.Contains(className))
                    Find(store, "Lnl_Badge", "PERSONID", id).ToList().ForEach(i => i.Remove());
                store.Save(FileOf(server));
            }
        }

        internal static void AssignAccessLevels(string server, string badgeId, IEnumerable<string> levelIds)
        {
            lock (FileLock)
            {
                XDocument store = Load(server);
                XElement badge = Find(store, "Lnl_Badge", "ID", badgeId).First();
                foreach (string levelId in levelIds)
                {
                    if (!Find(store, "Lnl_AccessLevel", "ID", levelId).Any())
                        throw new InvalidOperationException("Access level " + levelId + " does not exist");
                    badge.Add(new XElement("ACCESSLEVELID", levelId));
                }
                store.Save(FileOf(server));
            }
        }
    }
}
