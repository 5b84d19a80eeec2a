using System.Collections.Generic;
using UnityEngine;
using Brameren;

#if BRAMEREN
using Cloud3.Vallara;
using ND;
using ND.NetworkService;
using Photon;
using ExitGames.Client.Photon;
using Scripts;
using Scripts.Jalmetro;
using Vallara;
#endif

public class FriendUtil
{
	public static PlayerPublicProfile ParseUser(ParseNode user)
	{
		IList<ParseNode> attrs = user.value as IList<ParseNode>;
		int num = attrs.Count;
		PlayerPublicProfile info = new PlayerPublicProfile
		{
			Rank = -1,
			Level = -1,
			Title = string.Empty,
			MaskID = -1,
			Score = -1,
			Nickname = string.Empty,
			IsElite = false
		};
		if (num == 0) {
			return info;
		}
		IList<ParseNode> properties = null;
		IList<ParseNode> clan = null;
		for (int i = 0; i < num; i += 2) {
			var node = attrs[i];
			if (node.token == ParseToken.Let) {
				var key = node.value as string;
				switch (key) {
				case "profile":
					var propertiesNode = attrs[i+1];
					properties = propertiesNode.value as IList<ParseNode>;
					break;
				case "uid":
					var uidNode = attrs[i+1];
					info.PlayerID = int.Parse(uidNode.value as string);
					break;
				case "clan":
					var clanNode = attrs[i+1];
					clan = clanNode.value as IList<ParseNode>;
					break;
				}
			} else {
				i--;
			}
		}
		num = properties != null ? properties.Count : 0;
		for (int i = 0; i < num; i += 2) {
			var node = properties[i];
			if (node.token == ParseToken.Let) {
				var key = node.value as string;
				var valueNode = properties[i + 1];
				var valueToken = valueNode.token;
				var value = valueNode.value;
				switch (key) {
				case "nick":
					info.Nickname = value.ToString();
					break;
				case "title":
					if (value == null || (value is string && (string)value == string.Empty)) break;
					var titleId = (int)(long)value;
					if (titleId > 0 && PlayerProfile.instance.titles.ContainsKey(titleId)) {
						info.Title = PlayerProfile.instance.titles[titleId].style;
					}
					break;
				case "mask":
					info.MaskID = (int)(long)value;
					break;
				case "customers":
					info.Customers = (int)(long)value;
					info.Rank = Constants.ComputePlayerRankIndex(info.Customers);
					break;
				case "xp":
					info.Level = Constants.ComputePlayerLevel((int)(long)value);
					break;
				case "seasonElite":
					info.IsElite = ((long)value == 1);
					break;
				}
			} else {
				i--;
			}
		}
		if (clan != null) {
			num = clan.Count;
			for (int i = 0; i < num; i += 2) {
				var node = clan[i];
				if (node.token == ParseToken.Let) {
					var key = node.value as string;
					var value = clan[i+1].value;
					if (key == "name") {
						info.ClanName = (string)value;
					}
				} else {
					i--;
				}
			}
		}
		return info;
	}

	public static ClanPublicProfile ParseClan(ParseNode clan)
	{
		var info = default(ClanPublicProfile);
		IList<ParseNode> properties = null;

		IList<ParseNode> attrs = clan.value as IList<ParseNode>;
		int num = attrs.Count;
		for (int i = 0; i < num; i += 2) {
			var node = attrs[i];
			if (node.token == ParseToken.Let) {
				var key = node.value as string;
				switch (key) {
				case "profile":
					var propertiesNode = attrs[i+1];
					properties = propertiesNode.value as IList<ParseNode>;
					break;
				case "uid":
					var uidNode = attrs[i+1];
					info.ClanID = uidNode.value as string;
					break;
				}
			} else {
				i--;
			}
		}
		if (properties != null) {
			num = properties.Count;
			for (int i = 0; i < num; i += 2) {
				var node = properties[i];
				if (node.token == ParseToken.Let) {
					var key = node.value as string;
					var value = properties[i+1].value;
					switch (key) {
					case "name":
						info.Name = value.ToString();
						break;
					case "tag":
						info.Tag = value.ToString();
						break;
					}
				}
				else {
					i--;
				}
			}
		}
		return info;
	}
}
