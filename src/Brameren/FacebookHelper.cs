/*
 * Wraps the Facebook Unity SDK so a game account can log in with Facebook and be synced with the
 * game server. After FB.Init and on each messenger connect, SyncWithServer starts a silent login
 * once the SDK is initialized, the user is logged in and the server is connected. Login gets
 * Facebook read permissions, then LoginCompleteCallback sends the user id and token to the server
 * with userData.Execute, stores the returned names, fetches the avatar and raises the login
 * events. loginInProgress holds the caller's callback while a login runs and blocks a second one.
 * Friends' pictures are fetched one after another by a coroutine.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Facebook.Unity;

namespace Brameren {

public class FacebookHelper : MonoBehaviour {
	
	const string pictureApiURLFormat = "/picture?type=square&height={0}&width={1}";
	/// <summary>
	/// Matches pictureApiURLFormat with 128 and 128; it is static, so SetPictureDimensions changes
	/// the size for every instance's later requests.
	/// </summary>
	static string pictureApiURL = "/picture?type=square&height=128&width=128";

	public delegate void FbCallback();
	public delegate void FbStringCallback(string val);
	public delegate void FbPreviousAccountCallback(string prevAccount, string loginReward);
	public delegate void FbFriendsPicturesCallback(Dictionary<string, Texture2D> friendsPictures);
	public delegate void RequestComplete (bool success);
	public delegate void UpdatedPermissionsCallback ();

	public Dataset  userData;
	public string   userName;
	public string   userFirstName;
	public string   userLastName;
	public Texture2D userPicture;
	/// <summary>
	/// Set after any server reply to the login, error or not, and never cleared, so the automatic
	/// sync runs at most once per instance.
	/// </summary>
	bool            syncedWithServer = false;
	/// <summary>
	/// Non-null only while a login runs; it holds the caller's callback so CancelLogin can complete
	/// that same login.
	/// </summary>
	FbCallback      loginInProgress = null;
	/// <summary>
	/// Lets CancelLogin make the SDK's later login result be ignored, so the login does not
	/// complete a second time.
	/// </summary>
	bool 			cancelLoginInProgress = false;

	public string lastError {
		get;
		private set;
	}

	static readonly List<String> DEFAULT_PERMISSIONS = new List<String>{
		"public_profile",
		"user_friends"
	};

	public event FbCallback onLogin = delegate {};
	public event FbCallback onLoginError = delegate {};
	public event FbCallback onAvatarLoaded = delegate {};
	public event FbStringCallback onFirstLogin = delegate {};
	public event FbPreviousAccountCallback onPreviousAccount = delegate {};
	/// <summary>
	/// For example, (64, 32) gives "/picture?type=square&amp;height=64&amp;width=32".
	/// </summary>
	public static void SetPictureDimensions(int height, int width) {
		pictureApiURL = String.Format(pictureApiURLFormat, height, width);
	}
	
	IEnumerator Start() {
		userData.messenger.onConnect += OnConnect;
		FB.Init(delegate {
			AndroidJNIHelper.debug = false;
			FB.ActivateApp();
			SyncWithServer();
		});
		yield break;
	}


	void OnConnect() {
		SyncWithServer();
	}

	/// <summary>
	/// Each guard returns quietly; a later OnConnect or the FB.Init callback retries while
	/// syncedWithServer is still false.
	/// </summary>
	void SyncWithServer() {
		if(syncedWithServer) {
			return;
		}
		if(loginInProgress != null) {
			return;
		}
		if(!FB.IsInitialized) {
			return;
		}
		if(!FB.IsLoggedIn) {
			return;
		}
		if(!userData.messenger.connected) {
			return;
		}
		Login(delegate {});
	}

	void OnFbGotPicture(IGraphResult result) {
		if(!string.IsNullOrEmpty(result.Error)) {
			Debug.LogError("FbGetPicture: " + result.Error);
		}
		if(result.Texture != null) {
			userPicture = result.Texture;
		}
		onAvatarLoaded();
	}


	/// <summary>
	/// On the failure path cb runs before loginInProgress is cleared, so IsLoginInProgress is still
	/// true inside it, and syncedWithServer stays false so a later sync can retry.
	/// </summary>
	void LoginCompleteCallback(FbCallback cb) {

		if(!FB.IsLoggedIn) {
			lastError = "Facebook login failed";
			onLoginError();
			cb();
			loginInProgress = null;
			return;
		}

		// Refreshes permissions alongside the server login without waiting for it.
		UpdateGrantedPermissions(null);

		userData.Execute("gu3fblogin", delegate(Json json) {
			json.Name("user_id").Value(AccessToken.CurrentAccessToken.UserId);
			json.Name("access_token").EscapedValue(AccessToken.CurrentAccessToken.TokenString);
		}, delegate(string error, Dictionary<string, ParseNode> recv, List<Dataset.DataChange> changes) {
			// Logging out of Facebook here means SyncWithServer will not retry, and the caller's
			// callback is not invoked on this path.
			if(error != null) {
				lastError = error;
				Debug.LogError(error);
				FB.LogOut();
				onLoginError();
			} else {
				FB.API("me" + pictureApiURL, HttpMethod.GET, OnFbGotPicture);
				ParseNode val;
				if(recv.TryGetValue("name", out val)) {
					userName = val.value as string;
				}
				if(recv.TryGetValue("firstName", out val)) {
					userFirstName = val.value as string;
				}
				if(recv.TryGetValue("lastName", out val)) {
					userLastName = val.value as string;
				}
				string stateQueueString = null;
				if(recv.TryGetValue("fbLoginReward", out val)) {
					stateQueueString = val.value as string;
				}
	            string prevAccount = null;
				if(recv.TryGetValue("fbPrevAcc", out val)) {
					prevAccount = val.value as string;
				}
				// A previous account is reported only when the server names one other than the
				// local uniqueId and none is stored yet; storing it in PlayerPrefs makes this fire
				// once. Otherwise a non-empty reward raises onFirstLogin.
				if(  !string.IsNullOrEmpty(prevAccount) 
				  && prevAccount != userData.uniqueId
					&& string.IsNullOrEmpty(GetPrevFoundAccount()) ) {
					SetPrevFoundAccount(prevAccount);
					onPreviousAccount(prevAccount, stateQueueString);
				} else if(!string.IsNullOrEmpty(stateQueueString)) {
					onFirstLogin(stateQueueString);
				}
				onLogin();
	            cb();
			}
			syncedWithServer = true;
			loginInProgress = null;
		});
	}
	
	/// <summary>
	/// A second Login during a running one calls its callback at once without waiting for the
	/// first.
	/// </summary>
	public void Login(FbCallback cb) {
		if(loginInProgress != null) {
			cb ();
			return;
		}
		if(!FB.IsInitialized) {
			Debug.LogError("Facebook not initialized");
			cb();
			return;
		}
		loginInProgress = cb;
		if(!FB.IsLoggedIn) {
			FB.LogInWithReadPermissions(DEFAULT_PERMISSIONS, delegate(ILoginResult result) {

				if(cancelLoginInProgress) {
					cancelLoginInProgress = false;
					loginInProgress = null;
					return;
				}

				if(result.Error != null) {
					Debug.LogError(result.Error);
				}
				LoginCompleteCallback(cb);
			});
		} else {
			LoginCompleteCallback (cb);
		}
	}

	/// <summary>
	/// Completes the pending login now with its saved callback; when not logged in this takes the
	/// failure path, and the flag makes the SDK's later result be skipped.
	/// </summary>
	public void CancelLogin () {
		if(loginInProgress == null) return;
		cancelLoginInProgress = !FB.IsLoggedIn;
		LoginCompleteCallback(loginInProgress);
		// dont touch loginInProgress from here...
	}

	public bool IsLoginInProgress { get {
		return loginInProgress != null;
	} }

	/// <summary>
	/// onLogin fires on logout too, so listeners can re-read the logged-out state.
	/// </summary>
	public void Logout() {
		if(FB.IsLoggedIn) {
			FB.LogOut();
			userPicture = null;
			permissions = null;
		}
		onLogin();
	}

	Dictionary<string, bool> permissions;
	void UpdateGrantedPermissions (UpdatedPermissionsCallback callback) {
		// Cleared before the request, so IsPermitted returns false until the response is parsed.
		permissions = new Dictionary<string, bool>();
		FB.API("/me/permissions", HttpMethod.GET, delegate (IGraphResult response) {
			if(string.IsNullOrEmpty(response.Error)) {
				var tree = Parse.Tree(response.RawResult);
				if(tree.Count > 0) {
					var graph = tree[0].value as List<ParseNode>;
					for(int i = 0; i < graph.Count; ++i) {
						ParseNode let = graph[i];
						// Only the first "data" key is read; its following node holds the list of
						// permission objects.
						if(let.token == ParseToken.Let && (string)let.value == "data") {
							ParseNode list = graph[i+1];
							var data = list.value as List<ParseNode>;
							foreach (var brace in data) {
								if(brace.token == ParseToken.Brace) {
									var braceValue = brace.value as List<ParseNode>;
									// Reads the node at index 1 as the permission name and the
									// node at index 4 as its status; only "granted" counts as
									// true.
									ParseNode fieldNode1 = braceValue[0];
									if((string)fieldNode1.value == "permission") {
										ParseNode fieldNode2 = braceValue[1];
										ParseNode fieldNode3 = braceValue[4];
										string permission = (string)fieldNode2.value;
										bool granted = (string)fieldNode3.value == "granted";
										permissions[permission] = granted;
									}
								}
							}
							break;
						}
					}
				}
			}
			if(callback != null) {
				callback();
			}
		});
	}

	public bool IsPermitted (string permission) {
		if(permissions == null) {
			return false;
		}
		bool val = false;
		permissions.TryGetValue(permission, out val);
		return val;
	}

	public void RequestPermission (string newPermission, RequestComplete callback) {
		var wasLoggedIn = FB.IsLoggedIn;
		// Asks again for the defaults, the new permission and every permission already granted.
		var permissions = new List<String>(DEFAULT_PERMISSIONS);
		permissions.Add(newPermission);
		if(this.permissions != null) {
			foreach (var p in this.permissions) {
				if(!permissions.Contains(p.Key) && p.Value) {
					permissions.Add(p.Key);
				}
			}
		}
		FB.LogInWithReadPermissions(permissions, delegate(ILoginResult result) {
			if(result.Error != null) {
				Debug.LogError(result.Error);
				callback(false);
			} else if(!FB.IsLoggedIn) {
				callback(false);
			} else {
				// If the user was not logged in before, this login also performs the server login.
				if(!wasLoggedIn) {
					LoginCompleteCallback(delegate {
					});
				}
				UpdateGrantedPermissions(delegate {
					callback(IsPermitted(newPermission));
				});
			}
		});
	}

	void SetPrevFoundAccount(string uid) {
		PlayerPrefs.SetString(BuildVersion.GetStreamUniqueKey("gu3prevfbacc"), uid);
	}

	public string GetPrevFoundAccount() {
		return PlayerPrefs.GetString(BuildVersion.GetStreamUniqueKey("gu3prevfbacc"));
	}

	public void DownloadFriendsPictures (List<string> fbIDs, FbFriendsPicturesCallback cb) {
		StartCoroutine(DoDownloadFriendsPictures(fbIDs, cb));
	}

	/// <summary>
	/// Shared by FbGetFriendPicture and the coroutine, which polls waitingForPicture each frame
	/// until the result arrives.
	/// </summary>
	bool 			waitingForPicture;
	Texture2D   	friendPicture;

	void FbGetFriendPicture(IGraphResult result) {
		if(!string.IsNullOrEmpty(result.Error)) {
			Debug.LogError("FbGetFriendPicture: " + result.Error);
		}
		if(result.Texture != null) {
			friendPicture = result.Texture;
		}
		waitingForPicture = false;
	}

	IEnumerator DoDownloadFriendsPictures (List<string> fbIDs, FbFriendsPicturesCallback cb) {
		var pictures = new Dictionary<string, Texture2D>();
		// Null or empty input returns an empty dictionary right away; a duplicate ID keeps the
		// last picture fetched for it.
		if(fbIDs == null || fbIDs.Count == 0) {
			cb(pictures);
			yield break;
		}
		for(int i = 0; i < fbIDs.Count; ++i) {
			waitingForPicture = true;
			FB.API(fbIDs[i] + pictureApiURL, HttpMethod.GET, FbGetFriendPicture);
			while(waitingForPicture) {
				yield return null;
			}
			pictures[fbIDs[i]] = friendPicture;
		}
		friendPicture = null;
		cb(pictures);
	}
}
}
