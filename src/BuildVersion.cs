/*
 * Groups one build's constants with helpers that build CDN paths, key prefixes and a short version
 * string from them.
 */
using UnityEngine;

public class BuildVersion
{ 
#region Build settings
	

	
	public const string gameId = "svt";
	
	public const string androidPublicKey = "YOUR_ANDROID_PUBLIC_KEY";	// If this is incorrect, IAP don't work
	
	public const string BUNDLE_ID	= "com.galrenix.svt";
	
	
	public const string IOS_APP_ID = "YOUR_IOS_APP_ID";
	
	
	public const string DDNA_ENVIRONMENT_KEY = "YOUR_DDNA_ENVIRONMENT_KEY";
	
    public const string DDNA_COLLECT_URL = "http://collect9822snprs.deltadna.net/collect/api";

    public const string DDNA_ENGAGE_URL = "http://engage9822snprs.deltadna.net";
	
	
    // Appsflyer key
    public const string APPSFLYER_DEV_KEY = "YOUR_APPSFLYER_DEV_KEY";
    
    // The cloudfront URL
    public const string CDN_URL = "http://cdn.svt.example";
    
#endregion
	
#region Automatic settings
	public const string version = "3614";

	public const string gameVersion = "0.3.3614";

	public const string stream = "livex";

	public const string environment = "production";
	
	
	/// <summary>
	/// Joins CDN_URL and partialPath with one slash; a partialPath that starts with "/" gives a
	/// double slash.
	/// </summary>
	public static string GetCloudFrontPath(string partialPath)
	{
		return string.Format("{0}/{1}", CDN_URL, partialPath);
	}
	
	/// <summary>
	/// Splits gameVersion on dots and keeps the first two parts, so "0.3.3614" gives "0.3";
	/// gameVersion needs at least one dot or split[1] throws.
	/// </summary>
	public static string gameVersionMajorMinor {
		get {
			var split = gameVersion.Split('.');
            return split[0] + "." + split[1];
        }
    }

	public const string serverAddress = "svt-livex.gameserver.example";

	public static readonly string obbUrl = "http://downloads.svt.example/livex/e2e712a5269b52b0fb1c4b0febc07cd1/svt-livex-0.3.3614.b18.main.obb";
	#endregion
	
	public static readonly bool useObb = true;
	
	
	/// <summary>
	/// Prefixes key with gameId and a colon, so "save" becomes "svt:save".
	/// </summary>
	public static string GetStreamUniqueKey(string key) {
		return gameId + ":" + key;
	}

	/// <summary>
	/// Returns "live" whatever stream or environment holds.
	/// </summary>
	public static string GameEnv
	{
		get
		{
			return "live";
		}
	}
}
