/*
 * Loads text tables from CSV chapters into named volumes and answers lookups by volume and key,
 * returning visible placeholder strings for a missing volume, a missing key or empty text. Awake
 * makes the first instance the static one, collects the supported language codes and picks the
 * date culture. Start loads every chapter, choosing a file with a language suffix when the device
 * language is supported and is not English. GetDate formats dates with the chosen culture.
 */
using Brameren;
using System.Collections.Generic;
using UnityEngine;
using System;
using System.Linq;

public class TextBible : MonoBehaviour
{
	public const string DefaultLanguageCode = "en";

	[HideInInspector]
	public string[] chapters;

	public static TextBible instance { get; private set; }

    // add this bible's volume
    Dictionary<string, Bible> volumes = new Dictionary<string, Bible>();

    [HideInInspector]
    public string[] _supportedCultures;
    /// <summary>
    /// The two-letter prefixes of _supportedCultures; for example "fr-FR" gives "fr".
    /// </summary>
    HashSet<string> _supportedLanguages;
    System.Globalization.CultureInfo _culture;

	public bool testMode { get; private set; }

	/// <summary>
	/// False while Load runs and true once every chapter has been read.
	/// </summary>
	public bool started { get; private set; }

	#region type secific

	public class Bible
	{
        public Bible(string volume)
        {
            name = volume;
        }

        // this volume
		public string name { get; private set; }

		// text
		readonly Dictionary<string, string> content = new Dictionary<string, string>(200);

		public void Initialize(ParseCsv csv)
		{
			// Reads one CSV row per pass until csv is done, keeping only the key and text columns
			// and skipping the rest. A duplicate key keeps its first text and logs both values. An
			// empty key is logged unless it came from the final read that finished the CSV.
			do
			{
				// extract the required values from the next row
				string key = null;
				string text = null;

				csv.ReadAll(x =>
				{
					switch (x)
					{
						case "key": key = csv.ReadString(); break;
						case "text": text = csv.ReadString(); break;
						default: csv.Skip(); break;
					}
				});

				if (!string.IsNullOrEmpty(key))
				{
					if (!content.ContainsKey(key))
					{
						content.Add(key, text);
					}
					else
					{
						Brameren.Debug.LogErrorf("'{0}' contains a duplicate key {1}.\n value: '{2}', duplicate: '{3}", name, key, content[key], text);
					}
				}
				else if (!csv.done)
				{
					Brameren.Debug.LogErrorf("'{0}' contains a null or empty key", name);
				}
			} while (!csv.done);
		}

		public bool HasText(string key)
		{
			return content.ContainsKey(key);
		}

		public string GetText(string key)
		{
			string result;
			if (!content.TryGetValue(key, out result))
			{
				// A missing key gets a non-empty placeholder, so the empty-text check below only
				// catches keys that exist with null or empty text.
				result = string.Format("@@@@ MISSING KEY - {0} - {1}", name, key);
			}
			if (string.IsNullOrEmpty(result))
			{
				result = string.Format("**** EMPTY FIELD - {0} - {1}", name, key);
			}
			// In test mode every visible character outside <…> or {…} tags becomes 'W', while
			// whitespace and tag contents are kept; for example "Hi <b>x</b>" becomes "WW
			// <b>W</b>".
			if (TextBible.instance.testMode)
			{
				string test = string.Empty;
				bool tag = false;
				foreach (var c in result)
				{
					if (tag)
					{
						if (c == '>' || c == '}')
						{
							tag = false;
						}
						test += c;
						continue;
					}
					if (char.IsWhiteSpace(c))
					{
						test += c;
						continue;
					}
					if (c == '<' || c == '{')
					{
						tag = true;
						test += c;
						continue;
					}
					test += 'W';
				}
				result = test;
			}
			return result;
		}

    }

	#endregion

	protected void Awake()
	{
		// shouldn't have more than one text bible
		if (null == instance) instance = this;

        // our supprted languages from our currently supported cultures
        InitialiseSupportedLanguages();

        // determine our current culture from our culture list
        try
        {
            var userLanguage = DeviceHelper.GetUserLanguage();
            var result = string.Empty;

            // no ISO reg-ex available, find first closest culture
            if (userLanguage.IndexOf('-') < 0)
            {
                for (int i = 0; i < _supportedCultures.Length; i++)
                {
                    if (_supportedCultures[i].StartsWith(userLanguage, StringComparison.CurrentCultureIgnoreCase))
                    {
                        result = _supportedCultures[i];
                        break;
                    }
                }
            }
            else
            {
                result = userLanguage;
            }

            if (!string.IsNullOrEmpty(result))
            {
                // An unknown culture name makes CultureInfo throw an ArgumentException subtype,
                // which the catch below maps to the invariant culture.
                _culture = new System.Globalization.CultureInfo(result);
            }
            else
            {
                _culture = System.Globalization.CultureInfo.InvariantCulture;
            }
        }
        catch (ArgumentException)
        {
            _culture = System.Globalization.CultureInfo.InvariantCulture;
        }
	}

	protected void Start()
	{
		// std load
		Load(false);
    }

    private void InitialiseSupportedLanguages()
    {
        _supportedLanguages = new HashSet<string>();
        // iterate supported cultures to extract their languages
        for (int i = 0; i < _supportedCultures.Length; i++)
        {
            // Every supported culture entry must be at least two characters long, or Substring
            // throws ArgumentOutOfRangeException.
            var langIdentifier = _supportedCultures[i].Substring(0, 2);
            _supportedLanguages.Add(langIdentifier);
        }
    }

    public void Load(bool withTuning)
	{
		started = false;
		// Clearing first means a second Load replaces every volume instead of adding duplicates.
		volumes.Clear();

		// std load
		for (int i = 0, count = chapters.Length; i < count; i++)
		{
			LoadText(chapters[i], withTuning);
		}

		started = true;
	}

    public string GetLocalisedFilename(string volumeName)
    {
        // if we didn't supply any supported languages no localisation will occur
        if (null != _supportedLanguages)
        {
            // if our user language is one we support, and not english, we need to suffix our file accordingly
            var userLanguage = DeviceHelper.GetUserLanguage().Substring(0, 2);

            // only attempt to localise if the language isn't english(default) and we support this language
            if (DefaultLanguageCode != userLanguage && _supportedLanguages.Contains(userLanguage))
            {
                // For example, volume "menu" with a French device language and "fr" supported
                // becomes "menu_fr", while "en" keeps "menu".
                volumeName = string.Format("{0}_{1}", volumeName, userLanguage);
            }
        }
        return volumeName;
    }

    private void LoadText(string volumeName, bool withTuning)
    {
        var fileName = GetLocalisedFilename(volumeName);

		// create new bible
		var volume = new Bible(volumeName);
		
		// load
		Meta.Instance.LoadCsv(fileName, volume.Initialize, withTuning);
		
		// and remember
		volumes.Add(volumeName, volume);
	}
	public bool HasText(string volume, string key)
	{
		// Returns false when the volume was never loaded, instead of throwing.
		return volumes.ContainsKey(volume) && volumes[volume].HasText(key);
	}

	public void RegisterLookup(ITextBibleChangeAware lookup)
	{
	}

	public void UnregisterLookup(ITextBibleChangeAware lookup)
	{
	}

	public string GetText(string volume, string key)
	{
		string result;
		Bible bible;
		if (!volumes.TryGetValue(volume, out bible))
		{
			// The missing-volume placeholder is returned without consulting any Bible.
			result = "#### MISSING VOLUME " + volume;
		}
		else
		{
			result = bible.GetText(key);
		}
		return result;
	}

    public string GetDate(DateTime dt)
    {
        // "d" is the culture's short date pattern; the invariant fallback gives MM/dd/yyyy.
        return dt.ToString("d", _culture);
    }

    public void TestMode(bool on)
	{
	}
}
