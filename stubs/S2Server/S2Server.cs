// Stand-in for the S2 NetBox HTTP API, which can't be had here: a small server on 127.0.0.1 that
// answers the NETBOX-API commands the S2 connector posts to /goforms/nbapi. It keeps persons, their
// access levels and credentials in memory and answers in the NETBOX/RESPONSE/CODE/DETAILS layout.
//   mono S2Server.exe <port> <user> <password> <accessLevel,...> <cardFormat,...>
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml;

namespace Dalladex.Stubs.S2
{
    public class Person
    {
        public string Id;
        public Dictionary<string, string> Fields = new Dictionary<string, string>();
        public List<string> AccessLevels = new List<string>();
        public List<Dictionary<string, string>> Credentials = new List<Dictionary<string, string>>();
    }

    public class S2Server : LocalHttpServer
    {
        private static readonly string[] PersonFields = { "LASTNAME", "FIRSTNAME", "MIDDLENAME", "EXPDATE", "ACTDATE" };
        private static readonly string[] CredentialFields = { "ENCODEDNUM", "HOTSTAMP", "CARDFORMAT" };

        private readonly string _user;
        private readonly string _password;
        private readonly List<string> _accessLevels;
        private readonly List<string> _cardFormats;
        private readonly HashSet<string> _sessions = new HashSet<string>();
        private readonly Dictionary<string, Person> _persons = new Dictionary<string, Person>();
        private readonly Random _random = new Random();
        private int _lastPersonId;

        public S2Server(int port, string user, string password, IEnumerable<string> accessLevels, IEnumerable<string> cardFormats)
            : base(port)
        {
            _user = user;
            _password = password;
            _accessLevels = accessLevels.ToList();
            _cardFormats = cardFormats.ToList();
        }

        /// <summary>Logins so far, and sessions not yet logged out.</summary>
        public int Logins { get; private set; }

        public int OpenSessions
        {
            get { lock (_persons) return _sessions.Count; }
        }

        public static void Main(string[] args)
        {
            if (args.Length != 5)
            {
                Console.Error.WriteLine("usage: S2Server.exe <port> <user> <password> <accessLevel,...> <cardFormat,...>");
                Environment.Exit(2);
            }
            var server = new S2Server(int.Parse(args[0]), args[1], args[2], args[3].Split(','), args[4].Split(','));
            server.Start();
            Console.WriteLine("S2 stand-in listening on http://127.0.0.1:" + args[0] + "/goforms/nbapi");
            System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
        }

        protected override byte[] Respond(HttpListenerRequest request)
        {
            string body;
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                body = reader.ReadToEnd();

            lock (_persons)
                return Encoding.UTF8.GetBytes(Answer(request.Url.AbsolutePath, body));
        }

        /// <summary>Answers one posted "APIcommand=&lt;NETBOX-API ...&gt;" body.</summary>
        public string Answer(string path, string body)
        {
            if (path != "/goforms/nbapi" || !body.StartsWith("APIcommand="))
                return Fail("", null, "Not a NetBox API request");

            var request = new XmlDocument();
            request.LoadXml(body.Substring("APIcommand=".Length));

            XmlElement command = (XmlElement)request.SelectSingleNode("/NETBOX-API/COMMAND");
            string name = command == null ? "" : command.GetAttribute("name");
            XmlNode parameters = command == null ? null : command.SelectSingleNode("PARAMS");

            if (name == "Login")
            {
                if (Param(parameters, "USERNAME") != _user || Param(parameters, "PASSWORD") != _password)
                    return Fail(name, null, "Invalid user name or password");
                string sessionId = _random.Next(1, int.MaxValue).ToString();
                _sessions.Add(sessionId);
                Logins++;
                return Success(name, sessionId, null);
            }

            string session = ((XmlElement)request.DocumentElement).GetAttribute("sessionid");
            if (!_sessions.Contains(session))
                return Fail(name, null, "Invalid session id");

            Person person;
            string personId = Param(parameters, "PERSONID");
            switch (name)
            {
                case "Logout":
                    _sessions.Remove(session);
                    return Success(name, null, null);

                case "GetAccessLevels":
                    return Success(name, null, List("ACCESSLEVELS", "ACCESSLEVEL", _accessLevels));

                case "GetCardFormats":
                    return Success(name, null, List("CARDFORMATS", "CARDFORMAT", _cardFormats));

                case "AddPerson":
                    person = new Person { Id = (++_lastPersonId).ToString() };
                    string error = ReadPerson(parameters, person);
                    if (error != null)
                        return Fail(name, null, error);
                    _persons.Add(person.Id, person);
                    return Success(name, null, "<PERSONID>" + person.Id + "</PERSONID>");
            }

            if (!_persons.TryGetValue(personId ?? "", out person))
                return Fail(name, null, "Person " + personId + " not found");

            switch (name)
            {
                case "GetPerson":
                    return Success(name, null, WritePerson(person));

                case "ModifyPerson":
                    var changed = new Person { Id = person.Id, Credentials = person.Credentials };
                    string error = ReadPerson(parameters, changed);
                    if (error != null)
                        return Fail(name, null, error);
                    _persons[person.Id] = changed;
                    return Success(name, null, null);

                case "RemovePerson":
                    _persons.Remove(person.Id);
                    return Success(name, null, null);

                case "AddCredential":
                    var credential = CredentialFields.Where(f => Param(parameters, f) != null)
                        .ToDictionary(f => f, f => Param(parameters, f));
                    if (!credential.ContainsKey("ENCODEDNUM"))
                        return Fail(name, null, "An encoded number is required");
                    if (!_cardFormats.Contains(Param(parameters, "CARDFORMAT")))
                        return Fail(name, null, "Unknown card format");
                    if (_persons.Values.Any(p => p.Credentials.Any(c => c["ENCODEDNUM"] == credential["ENCODEDNUM"])))
                        return Fail(name, null, "Credential " + credential["ENCODEDNUM"] + " is already in use");
                    person.Credentials.Add(credential);
                    return Success(name, null, null);

                case "RemoveCredential":
                    string encoded = Param(parameters, "ENCODEDNUM");
                    if (person.Credentials.RemoveAll(c => encoded == null || c["ENCODEDNUM"] == encoded) == 0)
                        return Fail(name, null, "Credential not found");
                    return Success(name, null, null);
            }

            return Fail(name, null, "Unknown command " + name);
        }

        private string ReadPerson(XmlNode parameters, Person person)
        {
            foreach (string field in PersonFields)
                person.Fields[field] = Param(parameters, field) ?? "";
            if (person.Fields["LASTNAME"] == "")
                return "A last name is required";

            XmlNodeList levels = parameters.SelectNodes("ACCESSLEVELS/ACCESSLEVEL");
            foreach (XmlNode level in levels)
            {
                if (level.InnerText == "")
                    continue;
                if (!_accessLevels.Contains(level.InnerText))
                    return "Unknown access level " + level.InnerText;
                person.AccessLevels.Add(level.InnerText);
            }
            return null;
        }

        private static string WritePerson(Person person)
        {
            var xml = new StringBuilder("<PERSONID>" + person.Id + "</PERSONID>");
            foreach (var field in person.Fields)
                xml.Append(Element(field.Key, field.Value));
            xml.Append(List("ACCESSLEVELS", "ACCESSLEVEL", person.AccessLevels));
            xml.Append("<ACCESSCARDS>");
            foreach (var credential in person.Credentials)
                xml.Append("<ACCESSCARD>" + string.Concat(credential.Select(c => Element(c.Key, c.Value))) + "</ACCESSCARD>");
            return xml.Append("</ACCESSCARDS>").ToString();
        }

        private static string Param(XmlNode parameters, string name)
        {
            XmlNode node = parameters == null ? null : parameters.SelectSingleNode(name);
            return node == null ? null : node.InnerText;
        }

        private static string Element(string name, string value)
        {
            return "<" + name + ">" + System.Security.SecurityElement.Escape(value) + "</" + name + ">";
        }

        private static string List(string listName, string itemName, IEnumerable<string> items)
        {
            return "<" + listName + ">" + string.Concat(items.Select(i => Element(itemName, i))) + "</" + listName + ">";
        }

        private static string Success(string command, string sessionId, string details)
        {
            return Response(command, sessionId, "SUCCESS", details);
        }

        private static string Fail(string command, string sessionId, string message)
        {
            return Response(command, sessionId, "FAIL", Element("ERRMSG", message));
        }

        private static string Response(string command, string sessionId, string code, string details)
        {
            return "<NETBOX" + (sessionId == null ? "" : " sessionid=\"" + sessionId + "\"") + ">" +
                   "<RESPONSE command=\"" + command + "\" num=\"1\"><CODE>" + code + "</CODE>" +
                   (details == null ? "" : "<DETAILS>" + details + "</DETAILS>") + "</RESPONSE></NETBOX>";
        }
    }
}
