// Stand-in for the game's server, the one ServerMessenger talks to over a websocket: a websocket
// server on loopback (WebSocketSharp.Server) at a free port. It answers the raw keep-alive "gu3ping"
// with "gu3pong" and each request (except one sent with "noreply") in the reply form that
// ServerMessenger.ReplyHeader reads: the request's id and index, no error, the server's clock and a
// payload. For the framework's own data commands it is a data store, through the framework's
// StubContext: "gu3session" makes the session ready; "gu3new" gives a new unique id and token;
// "gu3sync" keeps the sections sent and, the first time a connection names an id, returns all that
// is stored for it (a full sync); "gu3close" keeps the sections sent and ends the id's use on the
// connection. A new id starts with what GameServerData.json holds for its model: the tuning, and a
// new player's starting sections. Every other command gets an empty payload and no error: the game's
// own server logic is not rebuilt (the sections that a dataset sends with one are still kept once the
// id is in use on the connection). ServerMessenger.serverAddress points the client at the address
// that Start returns.
// The same port answers plain HTTP too: a GET with the header "brameren-request: get-ip" gets the
// caller's IP address, the answer that ServerMessenger.serverForPublicIp expects.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Brameren;
using WebSocketSharp;
using WebSocketSharp.Server;

public static class GameServer
{
	static HttpServer server;
	// GameServerData.json: by model, the sections that a new id of that model starts with.
	static Dictionary<string, ParseNode> data;
	static int lastUid = 1000;

	// Starts the server and returns its ws:// address; http:// at the same host and port reaches it
	// too.
	public static string Start()
	{
		// WebSocketServer takes no port 0, so a free port is found first.
		var probe = new TcpListener(IPAddress.Loopback, 0);
		probe.Start();
		int port = ((IPEndPoint)probe.LocalEndpoint).Port;
		probe.Stop();
		data = Connection.Fields((List<ParseNode>)Parse.Tree(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "GameServerData.json")))[0].value);
		server = new HttpServer(IPAddress.Loopback, port);
		server.OnGet += AnswerGet;
		server.AddWebSocketService<Connection>("/");
		server.Start();
		return "ws://127.0.0.1:" + port + "/";
	}

	static void AnswerGet(object sender, HttpRequestEventArgs e)
	{
		if (e.Request.Headers["brameren-request"] != "get-ip")
		{
			e.Response.StatusCode = 404;
			return;
		}
		e.Response.WriteContent(System.Text.Encoding.UTF8.GetBytes(e.Request.RemoteEndPoint.Address.ToString()));
	}

	public static void Stop()
	{
		server.Stop();
		server = null;
	}

	// The data of one model's id, as seen by one connection. A new id starts with its model's sections
	// from the data file (an object of whole numbers, such as a tuned record, is kept as one); no
	// command changes data beyond what StubContext does.
	class Store : StubContext
	{
		public override void InitData()
		{
			ParseNode sections;
			if (!data.TryGetValue(uid.Substring(0, uid.IndexOf('/')), out sections))
				return;
			foreach (var section in Connection.Fields((List<ParseNode>)sections.value))
			{
				foreach (var field in Connection.Fields((List<ParseNode>)section.Value.value))
				{
					object value = field.Value.value;
					if (field.Value.token == ParseToken.Brace)
					{
						var numbers = new Dictionary<string, int>();
						foreach (var number in Connection.Fields((List<ParseNode>)value))
							numbers[number.Key] = (int)(long)number.Value.value;
						value = numbers;
					}
					Set(section.Key, field.Key, value, false);
				}
			}
		}

		public override void Execute(string msgId)
		{
		}
	}

	// One client connection.
	class Connection : WebSocketBehavior
	{
		// Open stores by model and id.
		readonly Dictionary<string, Store> stores = new Dictionary<string, Store>();

		protected override void OnMessage(MessageEventArgs e)
		{
			if (e.Data == "gu3ping")
			{
				Send("gu3pong");
				return;
			}

			// A request as ServerMessenger writes it: its id, its index, the payload if it has one.
			Dictionary<string, ParseNode> request = Fields((List<ParseNode>)Parse.Tree(e.Data)[0].value);
			string id = (string)request["id"].value;
			int index = (int)(long)request["index"].value;
			ParseNode node;
			List<ParseNode> payload = request.TryGetValue("payload", out node) ? node.value as List<ParseNode> : null;

			string reply = Answer(id, payload);

			if (request.ContainsKey("noreply"))
				return;
			Send(new Json().BeginObject()
				.Name("id").EscapedValue(id)
				.Name("index").Value((long)index)
				.Name("error").Value((string)null)
				.Name("timestamp").Value(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds())
				.Name("payload").Verbatim(reply)
				.EndObject().ToString());
		}

		// The reply's payload for one command.
		string Answer(string id, List<ParseNode> payload)
		{
			Dictionary<string, ParseNode> fields = payload != null ? Fields(payload) : new Dictionary<string, ParseNode>();
			ParseNode node;
			string uid = fields.TryGetValue("uid", out node) ? node.value as string : null;
			string model = fields.TryGetValue("model", out node) ? node.value as string : null;
			string key = model + "/" + uid;
			Store store;

			switch (id)
			{
			case "gu3new":
				// Ids are whole numbers (PlayerProfile.PublicIdAsInt parses them).
				uid = System.Threading.Interlocked.Increment(ref lastUid).ToString();
				string token = Guid.NewGuid().ToString("N");
				store = Open(model + "/" + uid);
				string stored = store.Execute(id, payload);
				// The id and token go at the top of the payload, before what the store returns.
				var json = new Json().BeginObject().Name("uid").Value(uid).Name("token").Value(token);
				if (stored.Length > 2)
					json.Verbatim(stored.Substring(1, stored.Length - 2));
				return json.EndObject().ToString();
			case "gu3sync":
				if (string.IsNullOrEmpty(uid))
					return "{}";
				return Open(key).Execute(id, payload);
			case "gu3close":
				if (string.IsNullOrEmpty(uid))
					return "{}";
				Open(key).Execute(id, payload);
				stores.Remove(key);
				return "{}";
			default:
				// gu3session and the game's own commands; a dataset's command keeps its sections once
				// the id is open on this connection (opening it here would spend its full sync).
				if (!string.IsNullOrEmpty(uid) && stores.TryGetValue(key, out store))
					store.Execute(id, payload);
				return "{}";
			}
		}

		Store Open(string key)
		{
			Store store;
			if (!stores.TryGetValue(key, out store))
			{
				store = new Store();
				store.SetUid(key);
				stores[key] = store;
			}
			return store;
		}

		// An object's names and their values.
		internal static Dictionary<string, ParseNode> Fields(List<ParseNode> nodes)
		{
			var fields = new Dictionary<string, ParseNode>();
			for (int i = 0; i + 1 < nodes.Count; ++i)
			{
				if (nodes[i].token == ParseToken.Let)
					fields[(string)nodes[i].value] = nodes[i + 1];
			}
			return fields;
		}
	}
}
