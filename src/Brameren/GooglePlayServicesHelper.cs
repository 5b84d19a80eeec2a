/*
 * Signs the player in to Google Play Games and links the Play account to the game's user record in
 * UserData. Start configures the platform with saved games and authenticates, then waits for both
 * a server auth code and the saved-game list before syncing UserData. A user with an empty
 * uniqueId adopts the uid from the newest "save-<uid>" file. RegisterUser then sends a fresh auth
 * code to the server and, on success, SaveGame writes a save file named after the uid.
 * ShowSaveGamesUI lets the player pick one of those files and hands back its uid.
 */
using Brameren;
using UnityEngine;
using UnityEngine.SocialPlatforms;
using System;
using System.IO;
using System.Collections.Generic;
using System.Collections;
using System.Security.Cryptography;
using System.Xml.XPath;
using Path = System.IO.Path;

namespace Brameren
{
	public class GooglePlayServicesHelper : MonoBehaviour
	{
		public static GooglePlayServicesHelper Instance { get; private set; }
		public bool Authenticating { get; private set; }
		/// <summary>
		/// Read live from Unity's social platform, so it reflects the current sign-in state.
		/// </summary>
		public bool Authenticated { get { return UnityEngine.Social.Active.localUser.authenticated; } }
		/// <summary>
		/// Set true only after the server accepts the login in RegisterUser.
		/// </summary>
		public bool PlayerVerified { get; private set; }

		public Dataset UserData;
		public string DialogTitleText = "Switch Profiles";
		public string SaveGameDescriptionText = "Player {0}";

		/// <summary>
		/// Saved-game metadata fetched in Start; null until that fetch completes or when it returns
		/// no list.
		/// </summary>
		List<GooglePlayGames.BasicApi.SavedGame.ISavedGameMetadata> saves;
		string savePrefix;

		/// <summary>
		/// Picks the uid from the most recently modified save whose filename splits on '-' into the
		/// save prefix and a uid. For example, with "save-a1" modified earlier and "save-b2" later,
		/// it returns "b2". The first match is taken whatever the starting timestamp is; an empty
		/// string means there is no matching save.
		/// </summary>
		public string LastUid
		{
			get
			{
				if (saves == null)
				{
					return string.Empty;
				}
				string u = string.Empty;
				System.DateTime timestamp = new System.DateTime(2000, 1, 1);
				for (int i = 0; i < saves.Count; i++)
				{
					string[] split = saves[i].Filename.Split('-');
					if (split[0] != savePrefix)
					{
						continue;
					}
					if (string.IsNullOrEmpty(u) || timestamp < saves[i].LastModifiedTimestamp)
					{
						u = split[1];
						timestamp = saves[i].LastModifiedTimestamp;
					}
				}
				return u;
			}
		}

		System.Collections.IEnumerator Start()
		{
			Instance = this;
			bool savesFetched = false;
			bool codeFetched = false;
			bool userSynced = false;
			string serverCode = string.Empty;
			// Creation of new users is held off while sign-in and the fetches run, and allowed
			// again once they end.
			UserData.allowNew = false;
			var b = new GooglePlayGames.BasicApi.PlayGamesClientConfiguration.Builder();
			var config = b.EnableSavedGames().Build();
			GooglePlayGames.PlayGamesPlatform.InitializeInstance(config);
			savePrefix = "save";

			// Activate the Google Play Games platform
			GooglePlayGames.PlayGamesPlatform.Activate();

			this.Authenticating = true;

			// Both fetches start only after a successful sign-in. On failure Authenticating drops
			// to false, which ends the wait below.
			UnityEngine.Social.localUser.Authenticate(delegate(bool success) {
				if (!success)
				{
					this.Authenticating = false;
					return;
				}
				GooglePlayGames.PlayGamesPlatform.Instance.GetServerAuthCode(delegate(GooglePlayGames.BasicApi.CommonStatusCodes err, string code) {
					serverCode = code;
					codeFetched = true;
				});
				GooglePlayGames.BasicApi.SavedGame.ISavedGameClient saveGameClient = GooglePlayGames.PlayGamesPlatform.Instance.SavedGame;
				saveGameClient.FetchAllSavedGames (GooglePlayGames.BasicApi.DataSource.ReadCacheOrNetwork, delegate(GooglePlayGames.BasicApi.SavedGame.SavedGameRequestStatus status, List<GooglePlayGames.BasicApi.SavedGame.ISavedGameMetadata> list) {
					savesFetched = true;
					saves = list;
					if (list == null)
					{
						return;
					}
					for (int i = 0; i < list.Count; i++)
					{
					}
				});
			});
			// Waits until sign-in fails or both callbacks have fired.
			while (this.Authenticating && (!codeFetched || !savesFetched))
			{
				yield return null;
			}
			this.Authenticating = false;
			UserData.allowNew = true;

			// Holds the sync until UserData's messenger reports a connection.
			while (!UserData.messenger.connected)
			{
				yield return false;
			}

			// Without a sign-in or a server code, the user is synced without Play credentials and
			// registration is skipped.
			if (!this.Authenticated || string.IsNullOrEmpty(serverCode))
			{
				UserData.Sync(null);
				yield break;
			}
			// Only a user with no id adopts the newest save's uid and sends the server code as a
			// "gpscode:" token. The code is cleared afterward, and RegisterUser requests its own.
			// Start waits for this sync before registering.
			if (string.IsNullOrEmpty(UserData.uniqueId))
			{
				if (!string.IsNullOrEmpty(LastUid))
				{
					UserData.uniqueId = LastUid;
					UserData.token = "gpscode:" + serverCode;
					serverCode = string.Empty;
				}
				UserData.Sync(delegate(string err, Dictionary<string, ParseNode> recv, List<Dataset.DataChange> ch) {
					userSynced = true;
				});
				while (!userSynced)
				{
					yield return null;
				}

			}
			RegisterUser(delegate() {});
		}

		/// <summary>
		/// Opens or creates "save-&lt;uid&gt;", resolving conflicts toward the longest playtime,
		/// puts the uid into the description and data, and commits. The callback gets false when
		/// the player is not signed in or the open fails, and true once the commit callback
		/// arrives.
		/// </summary>
		void SaveGame(Action<bool> cb)
		{
			if (!this.Authenticated)
			{
				cb(false);
				return;
			}
			string filename = savePrefix + "-" + UserData.uniqueId;
			GooglePlayGames.BasicApi.SavedGame.ISavedGameClient saveGameClient = GooglePlayGames.PlayGamesPlatform.Instance.SavedGame;
			saveGameClient.OpenWithAutomaticConflictResolution(
				filename,
				GooglePlayGames.BasicApi.DataSource.ReadCacheOrNetwork,
				GooglePlayGames.BasicApi.SavedGame.ConflictResolutionStrategy.UseLongestPlaytime,
				delegate (GooglePlayGames.BasicApi.SavedGame.SavedGameRequestStatus status, GooglePlayGames.BasicApi.SavedGame.ISavedGameMetadata game)
				{
					if (status != GooglePlayGames.BasicApi.SavedGame.SavedGameRequestStatus.Success)
					{
						cb(false);
						return;
					}
					// Set the metadata update for the saved game.  The data is the description of who is logged in.
					var builder = new GooglePlayGames.BasicApi.SavedGame.SavedGameMetadataUpdate.Builder ();
					GooglePlayGames.BasicApi.SavedGame.SavedGameMetadataUpdate update = builder
						.WithUpdatedDescription (string.Format(SaveGameDescriptionText, UserData.uniqueId)).Build ();

					byte[] savedData = new byte[UserData.uniqueId.Length];
					System.Buffer.BlockCopy(UserData.uniqueId.ToCharArray(), 0, savedData, 0, savedData.Length);
					saveGameClient.CommitUpdate(game, update, savedData,
						delegate (GooglePlayGames.BasicApi.SavedGame.SavedGameRequestStatus status2, GooglePlayGames.BasicApi.SavedGame.ISavedGameMetadata game2)
						{
							cb (true);
						}
					);
				}
			);
		}

		/// <summary>
		/// Sends the player name and a new server auth code to the server's "gu3gpslogin" command,
		/// then on success marks the player verified and records a save file. cb is called once on
		/// every path: signed out, code request failed, server error, or save finished.
		/// </summary>
		public void RegisterUser(Action cb)
		{
			PlayerVerified = false;
			if (!this.Authenticated)
			{
				cb();
				return;
			}
			GooglePlayGames.PlayGamesPlatform.Instance.GetServerAuthCode(delegate(GooglePlayGames.BasicApi.CommonStatusCodes err, string code) {
				if (err != GooglePlayGames.BasicApi.CommonStatusCodes.Success)
				{
					cb();
					return;
				}
				UserData.Execute("gu3gpslogin", 
					delegate(Json json) {json.Name("gpsname").Value(UnityEngine.Social.localUser.userName);
						json.Name("code").Value(code);},
					delegate(string error, Dictionary<string, ParseNode> recv, List<Dataset.DataChange> changes) {
						if (error != null)
						{
							Debug.LogError(error);
							cb();
							return;
						}
						PlayerVerified = true;

						SaveGame(delegate(bool success)
						{
							cb();
						});
					});
			});

		}

		/// <summary>
		/// Shows the picker with up to 20 saves and no create or delete option. The callback gets
		/// null on cancel, failure or a file without the save prefix, an empty string for an
		/// unnamed file, and otherwise the uid part of the filename.
		/// </summary>
		public void ShowSaveGamesUI(Action<string> cb)
		{
			if (!this.Authenticated)
			{
				cb(null);
				return;
			}
			uint maxNumToDisplay = 20;
			bool allowCreateNew = false;
			bool allowDelete = false;
			GooglePlayGames.BasicApi.SavedGame.ISavedGameClient savedGameClient = GooglePlayGames.PlayGamesPlatform.Instance.SavedGame;
			savedGameClient.ShowSelectSavedGameUI(DialogTitleText, maxNumToDisplay, allowCreateNew,
    			allowDelete, delegate(GooglePlayGames.BasicApi.SavedGame.SelectUIStatus status, GooglePlayGames.BasicApi.SavedGame.ISavedGameMetadata game) {
					if (game == null || status != GooglePlayGames.BasicApi.SavedGame.SelectUIStatus.SavedGameSelected)
					{
						cb(null);
						return;
					}
					if (string.IsNullOrEmpty(game.Filename))
					{
						cb(string.Empty);
						return;
					}
					string[] split = game.Filename.Split('-');
					if (split[0] != savePrefix)
					{
						cb(null);
						return;
					}

					cb(split[1]);
    			});
		}
	}
} // end of namespace
