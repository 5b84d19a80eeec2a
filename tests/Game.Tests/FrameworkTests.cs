using System;
using System.Collections.Generic;
using Brameren;
using UnityEngine;
using Xunit;

namespace Game.Tests {
	[Collection("Host")]
	public class FrameworkTests {
		/// <summary>
		/// The server's side of a ServerMessenger: keeps what the client sends and hands it text.
		/// </summary>
		class TestServer : Brameren.ServerConnection {
			public readonly List<string> sent = new List<string>();
			bool open;

			public override void Connect() { open = true; DoOpen(); }
			public override void Close() { open = false; DoClose(); }
			public override void Send(string message) { sent.Add(message); }
			public override bool IsOpen() { return open; }
			public override bool IsClosed() { return !open; }
			public override bool IsConnecting() { return false; }
			public override bool IsClosing() { return false; }
			public void Answer(string text) { DoMessage(text); }
		}

		static Dictionary<string, ParseNode> Fields(object node) {
			var fields = new Dictionary<string, ParseNode>();
			var nodes = (List<ParseNode>)node;
			for (int i = 0; i + 1 < nodes.Count; i++)
				if (nodes[i].token == ParseToken.Let)
					fields[(string)nodes[i].value] = nodes[i + 1];
			return fields;
		}

		static ServerMessenger StartMessenger(GameObject go, TestServer server) {
			var messenger = go.AddComponent<ServerMessenger>();
			messenger.SetConnection(server);
			Host.Step();
			return messenger;
		}

		[Fact]
		public void JsonBuiltTextParsesBackThroughTheTree() {
			string text = new Json().BeginObject()
				.Name("id").Value("gu3sync")
				.Name("n").Value(-42L)
				.Name("f").Value(2.0)
				.Name("ok").Value(true)
				.Name("say").EscapedValue("a \"quote\"\n\u00fc")
				.Name("list").BeginArray().Value(1L).BeginObject().Name("k").Value("v").EndObject().EndArray()
				.EndObject().ToString();

			List<ParseNode> tree = Parse.Tree(text);
			Assert.Equal(ParseToken.Brace, Assert.Single(tree).token);
			var f = Fields(tree[0].value);
			Assert.Equal("gu3sync", f["id"].value);
			Assert.Equal(-42L, f["n"].value);
			Assert.Equal(ParseToken.Float, f["f"].token);
			Assert.Equal(2.0, f["f"].value);
			Assert.Equal("true", f["ok"].value);
			Assert.Equal("a \"quote\"\n\u00fc", f["say"].value);
			var list = (List<ParseNode>)f["list"].value;
			Assert.Equal(new[] { ParseToken.Int, ParseToken.Comma, ParseToken.Brace }, list.ConvertAll(n => n.token));
			Assert.Equal("v", Fields(list[2].value)["k"].value);
		}

		[Fact]
		public void CsvReadTakesTunedFieldsFromTheTuningDataset() {
			Host.Reset();
			var go = new GameObject("tuning");
			go.AddComponent<ServerMessenger>();
			var tuning = go.AddComponent<Dataset>();
			DataSection guns = tuning.CreateSection("guns");
			guns.GetOrCreate("rifle").Set(DataType.Dictionary, Parse.Tree("{\"damage\":40}")[0].value);

			var rows = new List<string>();
			Parse.CsvText("pid,damage,name\nrifle,25,\"Long, heavy\"\n\npistol, 10 ,Small\n", new MetaCsvTuner(tuning, "guns"), csv => {
				do {
					string pid = null, name = null;
					int damage = 0;
					csv.ReadAll(x => {
						switch (x) {
						case "pid": csv.Read(ref pid); break;
						case "damage": csv.Read(ref damage); break;
						default: name = csv.ReadString(); break;
						}
					});
					rows.Add(pid + ":" + damage + ":" + name);
				} while (!csv.done);
			});

			Assert.Equal(new[] { "rifle:40:Long, heavy", "pistol:10:Small" }, rows);
		}

		[Fact]
		public void PushedSyncAddsAndFillsADatasetSection() {
			Host.Reset();
			var server = new TestServer();
			var go = new GameObject("meta");
			StartMessenger(go, server);
			var data = go.AddComponent<Dataset>();
			var seen = new List<string>();
			data.Subscribe((change, ds) => seen.Add(change + (ds != null ? " " + ds.name : "")));

			server.Answer("{\"id\":\"gu3sync\",\"index\":-1,\"payload\":{\"profile_7\":{\"gold\":120,\"nick\":\"Al\"}}}");
			Host.Step();

			Assert.Equal(new[] { "Finish", "Added profile_7", "Modified profile_7", "Finish" }, seen);
			DataSection profile = data.GetSection("profile_7");
			Assert.Equal("profile", profile.type);
			long gold;
			Assert.True(profile.Get("gold", out gold));
			Assert.Equal(120L, gold);
		}

		[Fact]
		public void ReplyHeaderRoutesTheReplyToItsRequestAndSetsServerTime() {
			Host.Reset();
			var server = new TestServer();
			var messenger = StartMessenger(new GameObject("meta"), server);
			Host.Step();
			long session = (long)Fields(Parse.Tree(server.sent.Find(m => m.Contains("gu3session")))[0].value)["index"].value;
			server.Answer("{\"id\":\"gu3session\",\"index\":" + session + ",\"payload\":{}}");
			Host.Step();
			Assert.True(messenger.connected);

			string error = null;
			List<ParseNode> payload = null;
			int index = messenger.Send("gu3echo", new Json().BeginObject().Name("n").Value(5L).EndObject(), (e, p) => { error = e; payload = p; });
			Host.Step();
			long ahead = TimeHelper.clientTime + 3600000;
			server.Answer("{\"payload\":{\"n\":5,\"list\":[1,{\"x\":2}]},\"timestamp\":" + ahead + ",\"error\":\"busy\",\"index\":" + index + ",\"id\":\"gu3echo\"}");
			Host.Step();

			Assert.Equal("busy", error);
			Assert.Equal(5L, Fields(payload)["n"].value);
			Assert.InRange(TimeHelper.now - TimeHelper.clientTime, 3590000, 3600000);
			TimeHelper.SetServerTime(TimeHelper.clientTime);
		}
	}
}
