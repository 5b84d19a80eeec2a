using System;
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
		static bool RunUntil(Func<bool> done) {
			var clock = Stopwatch.StartNew();
			Host.RunUntil(() => {
				if (done())
					return true;
				Thread.Sleep(2);
				return clock.ElapsedMilliseconds > 20000;
			}, int.MaxValue);
			return done();
		}

		[Fact]
		public void DatasetGetsANewIdAndItsChangedSectionSyncsBack() {
			Host.Reset();
			string liveAddress = ServerMessenger.serverAddress, liveIpAddress = ServerMessenger.serverForPublicIp;
			ServerMessenger.serverAddress = GameServer.Start();
			ServerMessenger.serverForPublicIp = ServerMessenger.serverAddress.Replace("ws://", "http://");
			try {
				// The services object as the scene holds it: the messenger, and the user dataset as
				// a child pointing at it.
				var services = new GameObject("services");
				services.SetActive(false);
				var messenger = services.AddComponent<ServerMessenger>();
				var userObject = new GameObject("user");
				userObject.transform.SetParent(services.transform);
				var user = userObject.AddComponent<Dataset>();
				user.model = "user";
				user.messenger = messenger;
				services.SetActive(true);

				Assert.True(RunUntil(() => messenger.connected && user.uniqueId != ""));
				string uid = user.uniqueId;
				Assert.Equal(uid, Dataset.userUniqueId);

				user.CreateSection("profile").Set("nick", "Al");
				Assert.True(RunUntil(() => !user.modified));

				// Signing in again with the same id empties the local store and fills it from the
				// server's.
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
	}
}
