// Stand-in for the Brivo XML-RPC web service, which can't be had here: a small server on 127.0.0.1
// that answers the calls the Brivo connector makes at /sso/xml-rpc?user=..&pass=.. . It keeps
// accounts, groups, custom fields, a pool of cards and users in memory, seeded from an XML file
// (brivo-seed.xml), and answers a bad user or password, or a refused call, with an XML-RPC fault.
//   mono BrivoServer.exe <port> <seed.xml>
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml;
using CookComputing.XmlRpc;

namespace Dalladex.Stubs.Brivo
{
    public class Card
    {
        public string Id;
        public string Value;
        public string UserId;
    }

    public class User
    {
        public string Id;
        public string ExternalId;
        public XmlRpcStruct Fields;
        public string CardId;
    }

    public class Account
    {
        public string Id;
        public Dictionary<string, string> Groups = new Dictionary<string, string>();
        public List<string> CustomFields = new List<string>();
        public List<Card> Cards = new List<Card>();
        public List<User> Users = new List<User>();
    }

    public class BrivoServer : LocalHttpServer
    {
        private readonly string _user;
        private readonly string _password;
        private int _lastUserId = 5000;

        public BrivoServer(int port, string seedXml)
            : base(port)
        {
            var seed = new XmlDocument();
            seed.LoadXml(seedXml);
            _user = seed.DocumentElement.GetAttribute("user");
            _password = seed.DocumentElement.GetAttribute("password");
            Accounts = new List<Account>();
            foreach (XmlElement account in seed.SelectNodes("/brivo/account"))
            {
                Accounts.Add(new Account
                {
                    Id = account.GetAttribute("id"),
                    Groups = account.SelectNodes("group").Cast<XmlElement>().ToDictionary(g => g.GetAttribute("id"), g => g.GetAttribute("name")),
                    CustomFields = account.SelectNodes("customfield").Cast<XmlElement>().Select(f => f.GetAttribute("id")).ToList(),
                    Cards = account.SelectNodes("card").Cast<XmlElement>()
                        .Select(c => new Card { Id = c.GetAttribute("id"), Value = c.GetAttribute("value") }).ToList()
                });
            }
            Calls = new List<string>();
        }

        public List<Account> Accounts { get; private set; }

        /// <summary>The methods called so far, in order.</summary>
        public List<string> Calls { get; private set; }

        public static void Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: BrivoServer.exe <port> <seed.xml>");
                Environment.Exit(2);
            }
            new BrivoServer(int.Parse(args[0]), File.ReadAllText(args[1])).Start();
            Console.WriteLine("Brivo stand-in listening on http://127.0.0.1:" + args[0] + "/sso/xml-rpc");
            System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
        }

        protected override byte[] Respond(HttpListenerRequest request)
        {
            var serializer = new XmlRpcSerializer();
            var body = new MemoryStream();
            try
            {
                XmlRpcRequest call;
                using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                    call = serializer.DeserializeRequest(reader);

                object result;
                lock (Accounts)
                {
                    Calls.Add(call.method);
                    if (request.Url.AbsolutePath != "/sso/xml-rpc" ||
                        request.QueryString["user"] != _user || request.QueryString["pass"] != _password)
                        throw new XmlRpcFaultException(401, "Invalid user name or password");
                    result = Call(call.method, call.args);
                }
                serializer.SerializeResponse(body, new XmlRpcResponse { retVal = result });
            }
            catch (XmlRpcFaultException fault)
            {
                serializer.SerializeFaultResponse(body, fault);
            }
            catch (Exception e)
            {
                serializer.SerializeFaultResponse(body, new XmlRpcFaultException(500, e.Message));
            }

            return body.ToArray();
        }

        private object Call(string method, object[] args)
        {
            if (method == "list_accounts")
                return Ids(Accounts.Select(a => a.Id));

            Account account = Accounts.FirstOrDefault(a => a.Id == IdValue(args, 0, "brivo_id"));
            if (account == null)
                throw new XmlRpcFaultException(404, "Account not found");

            switch (method)
            {
                case "list_groups":
                    return Ids(account.Groups.Keys);

                case "retrieve_group":
                    string groupId = IdValue(args, 1, "brivo_id");
                    if (!account.Groups.ContainsKey(groupId))
                        throw new XmlRpcFaultException(404, "Group not found");
                    return new XmlRpcStruct
                    {
                        { "name", account.Groups[groupId] },
                        { "brivo_id", Id("brivo_id", groupId) },
                        { "member_count", account.Users.Count(u => Ids(u.Fields["group_ids"]).Contains(groupId)) }
                    };

                case "list_custom_field_definitions":
                    return Ids(account.CustomFields);

                case "list_cards":
                    var criteria = ((object[])args[1]).Cast<XmlRpcStruct>().ToList();
                    return Ids(account.Cards.Where(c => criteria.All(k => Matches(c, k))).Select(c => c.Id));

                case "create_user":
                    return CreateUser(account, (XmlRpcStruct)args[1]);

                case "delete_user":
                    var userId = (XmlRpcStruct)args[1];
                    User user = account.Users.FirstOrDefault(u => (string)userId["type"] == "external_id"
                        ? u.ExternalId == (string)userId["value"] : u.Id == (string)userId["value"]);
                    if (user == null)
                        throw new XmlRpcFaultException(404, "User not found");
                    account.Users.Remove(user);
                    account.Cards.Where(c => c.UserId == user.Id).ToList().ForEach(c => c.UserId = null);
                    return "success";

                default:
                    throw new XmlRpcFaultException(400, "Unknown method " + method);
            }
        }

        private string CreateUser(Account account, XmlRpcStruct fields)
        {
            string externalId = fields.ContainsKey("external_id") ? (string)((XmlRpcStruct)fields["external_id"])["value"] : null;
            if (externalId != null && account.Users.Any(u => u.ExternalId == externalId))
                throw new XmlRpcFaultException(409, "A user with external id " + externalId + " exists");

            foreach (string groupId in Ids(fields["group_ids"]))
                if (!account.Groups.ContainsKey(groupId))
                    throw new XmlRpcFaultException(404, "Group " + groupId + " not found");

            Card card = null;
            if (fields.ContainsKey("card_id"))
            {
                string cardId = (string)((XmlRpcStruct)fields["card_id"])["value"];
                card = account.Cards.FirstOrDefault(c => c.Id == cardId);
                if (card == null || card.UserId != null)
                    throw new XmlRpcFaultException(409, "Card " + cardId + " is not free");
            }

            var user = new User { Id = (++_lastUserId).ToString(), ExternalId = externalId, Fields = fields };
            if (card != null)
            {
                card.UserId = user.Id;
                user.CardId = card.Id;
            }
            account.Users.Add(user);
            return "success";
        }

        private static bool Matches(Card card, XmlRpcStruct criteria)
        {
            string keyword = (string)criteria["keyword"];
            string op = (string)criteria["operator"];
            string actual = keyword == "card_value" ? card.Value : keyword == "user_id" ? card.UserId : null;
            if (keyword != "card_value" && keyword != "user_id")
                throw new XmlRpcFaultException(400, "Unknown keyword " + keyword);
            if (op == "eq")
                return actual == criteria["value"] as string;
            if (op == "empty")
                return string.IsNullOrEmpty(actual);
            throw new XmlRpcFaultException(400, "Unknown operator " + op);
        }

        private static string IdValue(object[] args, int index, string type)
        {
            var id = args.Length > index ? args[index] as XmlRpcStruct : null;
            if (id == null || (string)id["type"] != type)
                throw new XmlRpcFaultException(400, "Argument " + (index + 1) + " must be a " + type);
            return (string)id["value"];
        }

        private static IEnumerable<string> Ids(object idArray)
        {
            return ((object[])idArray ?? new object[0]).Cast<XmlRpcStruct>().Select(i => (string)i["value"]);
        }

        private static XmlRpcStruct Id(string type, string value)
        {
            return new XmlRpcStruct { { "type", type }, { "value", value } };
        }

        private static object[] Ids(IEnumerable<string> ids)
        {
            return ids.Select(i => (object)Id("brivo_id", i)).ToArray();
        }
    }
}
