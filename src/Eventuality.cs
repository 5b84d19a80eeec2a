using System.Diagnostics;
using System.Net.Sockets;
using System.Text;
using UnityEngine;
using Brameren;

public static class Eventuality
{
#if BRAMEREN
	static UdpClient client;
	static StringBuilder builder;
	static Eventuality()
	{
		try
		{
		}
		catch {}
	}
#endif

	[Conditional("ENABLE_EVENTUALITY")]
	static void Connect()
	{
#if BRAMEREN
		builder = new StringBuilder();
		client = new UdpClient("203.0.113.10", 19911);
#endif
	}
	
	[Conditional("ENABLE_EVENTUALITY")]
	public static void Send(string data)
	{
#if BRAMEREN
		try
		{
			if (client == null) {
				return;
			}

			string nick;
			if (GameController.instance != null) {
				builder.AppendFormat("{0:X8};{1};{2};{3};{4}", GameController.gameID, GamePlayer.FindLocalPlayerIndex(), GamePlayer.FindLocalPlayer().persona.name, GameController.instance.gameTimer, data);
			} else {
				nick = (DALBEVEL.Core.instance != null && DALBEVEL.Core.instance._matchmaking != null) ? DALBEVEL.Core.instance._matchmaking.persona.name : null;
				if (string.IsNullOrEmpty(nick)) {
					if (PlayerProfile.instance != null) {
						nick = PlayerProfile.instance.nick;
					} else {
						nick = "--";
					}
				}
				builder.AppendFormat("{0:X8};{1};{2};{3};{4}", 0, 0, nick, Time.timeSinceLevelLoad, data);
			}

			var text = builder.ToString();
			var bytes = Encoding.UTF8.GetBytes(text);
			client.Send(bytes, bytes.Length);
			builder.Length = 0;
		}
		catch {}
#endif
	}
}
