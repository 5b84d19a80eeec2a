/*
 * A single-instance Unity component that, on Start, indexes child Dataset components by their
 * model string and hooks Facebook login events to log messages. It also detects changes to tuning
 * data, loads CSV resources through an optional tuning modifier, and keeps a texture cache on
 * disk. Each cached texture is stored as a PNG named by the lowercase hex MD5 of its URL under the
 * temporary cache path. Its expiry is kept in PlayerPrefs as minutes of client time. FindDataSet
 * only works after Start has filled the index, which Started reports.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Brameren;
using System.IO;

public class Meta : MonoBehaviour {
	/// <summary>
	/// Keyed by each child Dataset's model; Add throws on a duplicate model, which would end Start
	/// before Started is set.
	/// </summary>
	Dictionary<string, Dataset> _datasets = new Dictionary<string, Dataset>();

	/// This can be used to identify a datum that never expires
	public const int NeverExpireCache = -1000;

	/// Texture suffix.
	public const string TextureSuffix = ".tex";

	/// Prefs cache time stamp prefix
	const string PrefCacheExpiryPrefix = "cachets";

	/// Dataset which manages game data tuning
	public Dataset tuningData;
	TuningHelper tuningHelper;
	string lastTuningSum;
	/// <summary>
	/// Last tuningData.lastChange seen by SyncDirtyTuning; starts at 0.
	/// </summary>
	long lastTuningChange;

	/// Facebook helper
	public FacebookHelper facebook;
	public GooglePlayServicesHelper googlePlayServices;

#region singleton
	public static Meta Instance { get; private set; }

	public bool Started { get; private set; }

	public ServerMessenger Messenger { get; private set; }

	protected void Awake()
	{
		// A second instance only logs an error and leaves the first as Instance.
		if (null == Instance)
		{
			Instance = this;
		}
		else
		{
			UnityEngine.Debug.LogError("Too many Meta instances exist");
		}
	}

    protected void OnDestroy()
    {
        if (Instance == this)
        {
            Instance = null;
        }
    }
#endregion

	protected IEnumerator Start()
	{
		Messenger = GetComponent<ServerMessenger>();

// automatically add all datasets as children
		Dataset[] sets = GetComponentsInChildren<Dataset>();
		foreach(Dataset s in sets){_datasets.Add(s.model, s);}

		if (facebook)
		{ 
			facebook.onLogin += OnFBLogin;
			facebook.onFirstLogin += OnFirstFBLogin;
			facebook.onPreviousAccount += OnPrevFBAccount;
		}


		Started = true;
		yield break;
	}

	public void OnFBLogin()
	{
		UnityEngine.Debug.Log("Logged into FB");
	}

	public void OnFirstFBLogin(string val)
	{
		UnityEngine.Debug.Log("Logged into FB first time (give a reward!)");
	}

	public void OnPrevFBAccount(string prevAccount, string loginReward)
	{
		UnityEngine.Debug.Log("already logged in to FB");
	}

	/// Find the dataset with a name of 'name'
	public Dataset FindDataSet(string name)
	{
		// Dictionary indexer, so an unknown name throws KeyNotFoundException.
		return _datasets[name];
	}

	/// Sync only if the tuning data has changed
	public bool SyncDirtyTuning()
	{
		if (null == tuningData || lastTuningChange == tuningData.lastChange)
		{
			return false;
		}

		lastTuningChange = tuningData.lastChange;
		if (null == tuningHelper)
		{
			tuningHelper = new TuningHelper(tuningData);
		}

		// Comparing checksums means a change that restores the previously synced content still
		// returns false.
		string newsum = tuningHelper.CalcChecksum();
		if (lastTuningSum == newsum)
		{
			return false;
		}

		lastTuningSum = newsum;
		return true;
	}

	/// Load tuned csv from resources given a path name
	public void LoadCsv(string name, Parse.ParseCsvMethod m, bool withTuning=true)
	{
		var res = Resources.Load<TextAsset>(name);
		// With withTuning false or no tuning data, rows are parsed with a null modifier.
		ParseCsvModifier mod = withTuning && null != tuningData ? new MetaCsvTuner(tuningData, name) : null;
		Parse.CsvText(res.text, mod, m);
		Resources.UnloadAsset(res);
	}

	static string ComputeMd5(string s)
	{
		byte[] data = new System.Text.UTF8Encoding().GetBytes(s);
		byte[] hash = ((System.Security.Cryptography.HashAlgorithm)System.Security.Cryptography.CryptoConfig.CreateFromName("MD5")).ComputeHash(data);

		// BitConverter gives "AB-01-..."; dropping dashes and lowering yields 32 hex chars such as
		// "ab01...".
		return BitConverter.ToString(hash).Replace("-", String.Empty).ToLower();
	}

	/// Load the cached texture for an URL, or null if it is missing or expired
	public static Texture2D GetFromTextureCache(string url)
	{
		string urlMd5 = ComputeMd5(url);

		// Check if it is expired
		int expTs = PlayerPrefs.GetInt(Meta.PrefCacheExpiryPrefix + urlMd5);
		// A missing key reads as 0, so it is never treated as expired. Only a positive stamp below
		// the current time in minutes expires, e.g. a stamp of 2030 at 2031 minutes.
		if (expTs > 0 && expTs < TimeHelper.clientTime / (1000*60))
		{
			return null;
		}

		Texture2D texture = null;
		try 
		{
			string destDir = Application.temporaryCachePath + "/" + urlMd5 + TextureSuffix;
			if (!File.Exists(destDir))
			{
				return null;
			}

			byte[] data = File.ReadAllBytes(destDir);
			// The 2x2 size is a placeholder; LoadImage replaces it with the image's own
			// dimensions.
			texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
			if (!texture.LoadImage(data))
			{
				Brameren.Debug.LogErrorf("Meta: could not load texture from cache: {0}", url);
				texture = null;
			}
		} catch (Exception ex)
		{
			Brameren.Debug.LogErrorf("Exception when reading texture from cache: {0}", ex);
		}

		return texture;
	}

	public static void AddTextureToCache(string url, Texture2D tex, int expireMinutes)
	{
		if (null == tex)
		{
			return;
		}

		if (String.IsNullOrEmpty(Application.temporaryCachePath))
		{
			return;
		}

		string urlMd5 = ComputeMd5(url);
		string destDir = Application.temporaryCachePath + "/" + urlMd5 + TextureSuffix;

		try
		{
			byte[] pngData = tex.EncodeToPNG();
			File.WriteAllBytes(destDir, pngData);

			// Clear the hidden flag
			FileAttributes attrs = File.GetAttributes(destDir);
			// Removes only the Hidden bit and keeps the other attributes.
			FileAttributes newAttrs = attrs & ~FileAttributes.Hidden;
			File.SetAttributes(destDir, newAttrs);

			// Store an expiry time
			int ts = expireMinutes != NeverExpireCache ? (int)(expireMinutes + TimeHelper.clientTime / (1000*60)) : NeverExpireCache;
			PlayerPrefs.SetInt(Meta.PrefCacheExpiryPrefix + urlMd5, ts);
		} catch (Exception ex)
		{
			Brameren.Debug.LogErrorf("Exception when saving texture to cache: {0}", ex);
		}
	}

	/// <summary>
	/// Coroutine that finishes on its first step without doing any work.
	/// </summary>
	public static IEnumerator EditorStartService()
	{
		yield break;
	}
}
