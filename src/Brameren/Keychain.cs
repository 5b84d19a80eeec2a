namespace Brameren {
	/// <summary>
	/// Keeps small secrets (the user id and token) on the device, in the engine's player
	/// preferences under a "keychain." prefix.
	/// </summary>
	public static class Keychain {
		const string Prefix = "keychain.";

		public static string Get(string key, string defaultValue) {
			return UnityEngine.PlayerPrefs.GetString(Prefix + key, defaultValue);
		}

		public static void Set(string key, string value) {
			UnityEngine.PlayerPrefs.SetString(Prefix + key, value);
			UnityEngine.PlayerPrefs.Save();
		}
	}
}
