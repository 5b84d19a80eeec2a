using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using Brameren;
using UnityEngine;
using Xunit;

namespace Game.Tests {
	[Collection("Host")]
	public class ServerTests {
		/// <summary>
		/// Steps frames until done holds, for at most twenty seconds of real time: the socket's replies
		/// come on other threads, and the dataset syncs at most once a second.
		/// </summary>
		internal static bool RunUntil(Func<bool> done) {
			var clock = Stopwatch.StartNew();
			Host.RunUntil(() => {
				if (done())
					return true;
				Thread.Sleep(2);
				return clock.ElapsedMilliseconds > 20000;
			}, int.MaxValue);
			return done();
		}

		// The services object connects to the game server over the socket, gets a session
		// and a new id for the player's data with a new player's sections, sends a changed section
		// back, and on signing in again with the same id is filled from the server's store.
		[Fact]
		public void ServicesConnectGetANewIdAndKeepTheDataInStepWithTheServer() {
			Host.Reset();
			string liveAddress = ServerMessenger.serverAddress, liveIpAddress = ServerMessenger.serverForPublicIp;
			ServerMessenger.serverAddress = GameServer.Start();
			ServerMessenger.serverForPublicIp = ServerMessenger.serverAddress.Replace("ws://", "http://");
			try {
				var services = new GameObject("services");
				services.SetActive(false);
				var messenger = services.AddComponent<ServerMessenger>();
				var meta = services.AddComponent<Meta>();
				var userObject = new GameObject("user");
				userObject.transform.SetParent(services.transform);
				var user = userObject.AddComponent<Dataset>();
				user.model = "user";
				user.messenger = messenger;
				services.SetActive(true);

				Assert.True(RunUntil(() => messenger.connected && user.uniqueId != ""));
				Assert.Same(user, meta.FindDataSet("user"));
				string uid = user.uniqueId;
				Assert.Equal(uid, Dataset.userUniqueId);

				user.GetSection("profile").Set("nick", "Al");
				Assert.True(RunUntil(() => !user.modified));

				string error = "no reply";
				user.SetIdAndToken(uid, user.token, e => error = e);
				Assert.True(RunUntil(() => error != "no reply"));
				Assert.Null(error);
				string nick;
				Assert.True(user.GetSection("profile").Get("nick", out nick));
				Assert.Equal("Al", nick);
				// The public address was fetched, so no failed attempt is left to count.
				Assert.Equal(0, messenger.connectionAttempts);
				Assert.DoesNotContain(Host.Log, line => line.StartsWith("Error"));
			} finally {
				GameServer.Stop();
				ServerMessenger.serverAddress = liveAddress;
				ServerMessenger.serverForPublicIp = liveIpAddress;
			}
		}

		// A session the server refuses while the socket stays open is asked for again on a new
		// connection, and a request queued meanwhile goes out once the session is given.
		[Fact]
		public void ARefusedSessionIsAskedForAgainOnANewConnection() {
			Host.Reset();
			var server = new TestServer();
			var services = new GameObject("services");
			services.SetActive(false);
			var messenger = services.AddComponent<ServerMessenger>();
			messenger.SetConnection(server);
			services.SetActive(true);
			messenger.Send("gu3echo", (Json)null, (e, p) => { });
			Assert.True(RunUntil(() => server.Last("gu3session") != null));
			server.Answer("gu3session", "{}", "busy");
			Assert.True(RunUntil(() => server.Count("gu3session") == 2));
			server.Answer("gu3session", "{}");
			Assert.True(RunUntil(() => messenger.connected && server.Last("gu3echo") != null));
		}

		// The messenger hands a reply to the callback of the request with its index, with the
		// reply's error and payload (escaped text and numbers read back as sent), and takes the
		// server's clock from it; keys may come in any order.
		[Fact]
		public void AReplyGoesToItsRequestWithItsErrorAndSetsTheServerClock() {
			var meta = Services.Connect();
			Services.server.held.Add("gu3echo");
			string error = null;
			List<ParseNode> payload = null;
			meta.Messenger.Send("gu3echo", new Json().BeginObject().Name("n").Value(5L).EndObject(), (e, p) => { error = e; payload = p; });
			Host.Step();
			long ahead = TimeHelper.clientTime + 3600000;
			object index = TestServer.Field(Services.server.Last("gu3echo"), "index");
			Services.server.Push("{\"payload\":{\"say\":\"a \\\"quote\\\"\\n\\u00fc\",\"f\":2.5,\"list\":[1,{\"x\":2}]},\"timestamp\":" + ahead +
				",\"error\":\"busy\",\"index\":" + index + ",\"id\":\"gu3echo\"}");
			Host.Step();
			try {
				Assert.Equal("busy", error);
				Assert.Equal(new object[] { "say", "a \"quote\"\n\u00fc", "f", 2.5 }, payload.GetRange(0, 6).FindAll(n => n.token != ParseToken.Comma).ConvertAll(n => n.value));
				Assert.InRange(TimeHelper.now - TimeHelper.clientTime, 3590000, 3600000);
			} finally {
				TimeHelper.SetServerTime(TimeHelper.clientTime);
			}
		}

		// Two players' channel rides on a shared data set: opened, it is ready once the server
		// answers; the other player's session and numbered chunks, pushed by the server in any
		// order, come out in order between the begin and end marks; the player may not send
		// while receiving or outside a transmission, and its own message goes out marked new.
		[Fact]
		public void AChannelDeliversTheOtherPlayersChunksInOrderAndSendsOnlyInItsTurn() {
			var meta = Services.Connect();
			var channel = WTChannel.CreateChannel(meta.Messenger, "2002");
			var seen = new List<string>();
			channel.onReady = () => seen.Add("ready");
			channel.onSessionData = (ours, data) => seen.Add((ours ? "my " : "their ") + data);
			channel.onTransmissionStarted = ours => seen.Add("begin");
			channel.onTransmissionData = (ours, data) => seen.Add(data);
			channel.onTransmissionEnded = ours => seen.Add("end");
			channel.OpenChannel();
			Services.Until(() => channel.ready, 10);
			Assert.Equal("wt1-1001-2002", channel.gameObject.name);

			Services.server.Push("{\"id\":\"gu3sync\",\"index\":-1,\"payload\":{\"uid\":\"wt1-1001-2002\"," +
				"\"config\":{\"from\":\"2002\",\"to\":\"1001\",\"open\":1,\"session\":5}," +
				"\"s_5\":{\"uid1\":\"2002\",\"data1\":\"hello\",\"uid2\":\"1001\",\"data2\":\"hi\"}," +
				"\"p_3\":{\"data\":\"trend\"},\"p_2\":{\"data\":\"two\"},\"p_0\":{\"data\":\"trbegin\"},\"p_1\":{\"data\":\"one\"}}}");
			Host.Step();
			Assert.Equal(new[] { "ready", "their hello", "my hi", "begin", "one", "two", "end" }, seen);
			Assert.Equal(new[] { "one", "two" }, channel.GetData());
			Assert.True(channel.IsReceiving());
			Assert.Null(meta.FindDataSet("user").GetSection("config"));

			string refused = null;
			channel.Send("too soon", e => refused = e);
			channel.BeginTransmission();
			Assert.False(channel.IsSending());
			Assert.NotNull(refused);

			Services.server.Push("{\"id\":\"gu3sync\",\"index\":-1,\"payload\":{\"uid\":\"wt1-1001-2002\",\"config\":{\"open\":0}}}");
			Host.Step();
			channel.BeginTransmission();
			channel.Send("reply");
			Services.Until(() => Services.server.Last("brameren wtchannel send") != null, 10);
			string sent = Services.server.Last("brameren wtchannel send");
			Assert.Equal("reply", TestServer.Field(sent, "payload._custom.data"));
			Assert.Equal("true", TestServer.Field(sent, "payload._custom.newMessage"));
		}
	}
}
