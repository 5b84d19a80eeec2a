/*
 * Keeps a per-user store of typed values in Unity PlayerPrefs, grouped into sections, and answers
 * messages with JSON built on that store. SetUid loads the section and key indexes for one user
 * id, and it must run first because every PlayerPrefs key starts with that id. Execute writes
 * incoming section values into the store and collects "_custom" values as request arguments. It
 * then hands control to the subclass and serializes whatever Send or Set queued. The first Execute
 * also queues the whole store, and ResetData wipes the store and rebuilds it from the subclass
 * defaults.
 */
namespace Brameren {
	using System.Linq;
	using System.Collections.Generic;

	public abstract class StubContext {

		protected string uid = null;
		/// <summary>
		/// Colon-wrapped section names saved under uid + ":sectnames", e.g. ":player::items:" for
		/// the sections player and items. The wrapping lets an IndexOf of ":name:" test membership
		/// without matching part of a longer name.
		/// </summary>
		private string sectionsCache = null;
		private bool connected = false;

		private Dictionary<string, object> request = new Dictionary<string, object>();
		private Dictionary<string, object> response = new Dictionary<string, object>();
		/// <summary>
		/// Holds each section's saved key index, such as ":gold-i::name-s:". Each entry is
		/// key-type, with type one of s, i, l, ai, as or mi, and SendAllData uses that code to pick
		/// the reader.
		/// </summary>
		private Dictionary<string, string> keysCache = new Dictionary<string, string>();

		/// <summary>
		/// Only the indexes are read here; each value is fetched from PlayerPrefs when a getter
		/// asks for it.
		/// </summary>
		public void SetUid(string uid) {
			this.uid = uid;
			// load data chunks
			sectionsCache = UnityEngine.PlayerPrefs.GetString(uid + ":sectnames", string.Empty);
			// A missing section list means this uid has no saved data, so the subclass fills
			// defaults, which reach the indexes through Set.
			if (string.IsNullOrEmpty(sectionsCache)) {
				InitData();
			} else {
				string[] sections = sectionsCache.Split(new char[]{':'});
				for (int i = 0; i < sections.Length; ++i) {
					if (string.IsNullOrEmpty(sections[i])) continue;
					// load section keynames
					keysCache[sections[i]] = UnityEngine.PlayerPrefs.GetString(uid + ":" + sections[i] + ":keynames", string.Empty);
				}
			}
		}

		/// <summary>
		/// Deletes every value key and index key this uid wrote, rebuilds the defaults and queues
		/// all of them, so the next reply holds a full copy.
		/// </summary>
		public void ResetData() {
			foreach(var kv in keysCache) {
				string[] keys = kv.Value.Split(new char[]{':'});
				for (int i = 0; i < keys.Length; ++i) {
					if (string.IsNullOrEmpty(keys[i])) continue;
					string[] kt = keys[i].Split(new char[]{'-'});
					string compk = uid + "." + kv.Key + "." + kt[0];
					UnityEngine.PlayerPrefs.DeleteKey(compk);
				}
				UnityEngine.PlayerPrefs.DeleteKey(uid + ":" + kv.Key + ":keynames");
			}
			UnityEngine.PlayerPrefs.DeleteKey(uid + ":sectnames");
			keysCache.Clear();
			sectionsCache = string.Empty;
			// load default data
			InitData();
			// send everything
			SendAllData();
		}

		public string Execute(string msgId, List<ParseNode> payload) {
			// Both maps are cleared on every call, so arguments and queued output from the
			// previous message do not leak into this one.
			request.Clear();
			response.Clear();

			// The first message handled gets the complete store in its reply.
			if (!connected) {
				SendAllData();
				connected = true;
			}
			
			// load data
			if (payload != null)
			for (int i = 0; i < payload.Count; ++i) {
				// The payload alternates a Let node naming a section with the node that holds its
				// list. That list in turn alternates Let key nodes with value nodes.
				var node = payload[i];
				if (node.token != ParseToken.Let) continue;
				// "_custom" is not stored; its pairs become request arguments for ReqStr, ReqInt
				// and ReqIntList.
				if ((payload[i].value as string) == "_custom") {
					var sect = payload[i+1];
					var keys = sect.value as List<ParseNode>;
					for (int j = 0; j < keys.Count; ++j) {
						var key = keys[j];
						if (key.token != ParseToken.Let) continue;
						request[keys[j].value as string] = keys[j+1].value;
					}
				} else {
					var sect = payload[i+1];
					if ((sect.value as List<ParseNode>) != null) {
						var keys = sect.value as List<ParseNode>;
						for (int j = 0; j < keys.Count; ++j) {
							var key = keys[j];
							if (key.token != ParseToken.Let) continue;
							// send is false, so values that arrive in the payload are stored but
							// not echoed into the reply.
							Set(payload[i].value as string, keys[j].value as string, keys[j+1].value, false);
						}
					}
				}
			}

			// let subclass handle message			
			Execute(msgId);

			var ret = FormatResponse();
			return ret;
		}

		/// <summary>
		/// Writes one response entry. Nested Dictionary&lt;string, object&gt; values recurse, which
		/// is how Send's per-section maps become JSON objects, and any other type is logged and
		/// left out.
		/// </summary>
		private void FormatValue(Json json, string key, object val) {
			if (val is string) {
				json.Name(key).Value((string)val);
			} else if (val is long) {
				json.Name(key).Value((long)val);
			} else if (val is int) {
				json.Name(key).Value((long)(int)val);
			} else if (val is bool) {
				json.Name(key).Value((bool)val);
			} else if (val is Dictionary<string, object>) {
				json.Name(key).BeginObject();
				foreach(var kv in (val as Dictionary<string, object>)) {
					FormatValue(json, kv.Key, kv.Value);
				}
				json.EndObject();
			} else if (val is Dictionary<string, int>) {
				json.Name(key).BeginObject();
				foreach(var kv in (val as Dictionary<string, int>)) {
					FormatValue(json, kv.Key, kv.Value);
				}
				json.EndObject();
			} else if (val is List<int>) {
				json.Name(key).BeginArray();
				foreach(var kv in (val as List<int>)) {
					json.Value((long)kv);
				}
				json.EndArray();
			} else if (val is List<string>) {
				json.Name(key).BeginArray();
				foreach(var kv in (val as List<string>)) {
					json.Value(kv);
				}
				json.EndArray();
			} else {
				Debug.LogErrorf("[stub]unsupported response value: {0}={1}", key, val);
			}
		}

		/// <summary>
		/// The reply is a single JSON object whose members are the top-level response entries,
		/// mostly section names that map to objects of keys.
		/// </summary>
		private string FormatResponse() {
			var doc = new Json();
			var obj = doc.BeginObject();
			
			foreach(var kv in response) {
				FormatValue(obj, kv.Key, kv.Value);
			}
			
			obj.EndObject();
			return obj.ToString();
		}

		/// <summary>
		/// Subclass output goes under "_custom", the same section name that carries request
		/// arguments in Execute.
		/// </summary>
		protected void Send(string key, object val) {
			Send("_custom", key, val);
		}

		/// <summary>
		/// A null or empty section puts the key at the top level. Otherwise the section map is
		/// created on first use, and a later value for the same key replaces the earlier one in
		/// this reply.
		/// </summary>
		private void Send(string section, string key, object val) {
			if (string.IsNullOrEmpty(section)) {
				response[key] = val;
			} else {
				if (!response.ContainsKey(section)) response[section] = new Dictionary<string, object>();
				(response[section] as Dictionary<string, object>)[key] = val;
			}
		}

		/// <summary>
		/// Reads each indexed key back with the reader for its type code and queues it under its
		/// section. A code other than the six known ones queues null, which FormatValue logs as
		/// unsupported.
		/// </summary>
		private void SendAllData() {
			foreach(var kv in keysCache) {
				string[] keys = kv.Value.Split(new char[]{':'});
				for (int i = 0; i < keys.Length; ++i) {
					if (string.IsNullOrEmpty(keys[i])) continue;
					string[] kt = keys[i].Split(new char[]{'-'});
					object val = null;
					switch(kt[1]) {
						case "s": val = GetStr(kv.Key, kt[0]); break;
						case "i": val = GetInt(kv.Key, kt[0]); break;
						case "l": val = GetLong(kv.Key, kt[0]); break;
						case "ai": val = GetIntList(kv.Key, kt[0]); break;
						case "as": val = GetStrList(kv.Key, kt[0]); break;
						case "mi": val = GetIntDict(kv.Key, kt[0]); break;
					}
					Send(kv.Key, kt[0], val);
				}
			}
			Send(null, "fullSync", true);
		}

		/// <summary>
		/// Adds the section and the key to both the in-memory and the saved indexes. A key already
		/// listed keeps the type code from its first write, because the test matches only ":key-".
		/// An empty section returns at once, so that value is stored but never indexed.
		/// </summary>
		protected void UpdateCache(string section, string key, string type, object val) {
			// save section in section cache
			if (string.IsNullOrEmpty(section)) return;
			if (sectionsCache.IndexOf(":" + section + ":") == -1) {
				sectionsCache = sectionsCache + ":" + section + ":";
				UnityEngine.PlayerPrefs.SetString(uid + ":sectnames", sectionsCache);
				keysCache[section] = string.Empty;
			}
			
			// update keys cache
			if (keysCache[section].IndexOf(":" + key + "-") == -1) {
				keysCache[section] = keysCache[section] + ":" + key + "-" + type + ":";
				UnityEngine.PlayerPrefs.SetString(uid + ":" + section + ":keynames", keysCache[section]);
			}
		}

		/// <summary>
		/// The section must be in keysCache, or the indexer throws KeyNotFoundException. Removes
		/// the values and both index entries, then queues "$delete": "1" inside that section's
		/// object in the reply.
		/// </summary>
		protected void DeleteSection(string section) {
			sectionsCache = sectionsCache.Replace(":" + section + ":", string.Empty);
			string[] keys = keysCache[section].Split(new char[]{':'});
			for (int i = 0; i < keys.Length; ++i) {
				if (string.IsNullOrEmpty(keys[i])) continue;
				string[] kt = keys[i].Split(new char[]{'-'});
				string compk = uid + "." + section + "." + kt[0];
				UnityEngine.PlayerPrefs.DeleteKey(compk);
			}
			UnityEngine.PlayerPrefs.DeleteKey(uid + ":" + section + ":keynames");
			UnityEngine.PlayerPrefs.SetString(uid + ":sectnames", sectionsCache);
			keysCache.Remove(section);

			// announce deletion
			Send(section, "$delete", "1");
		}

		/// <summary>
		/// Saves val under uid.section.key in a form chosen by its runtime type, indexes it, and by
		/// default queues it for the reply. Other types, null included, are logged and neither
		/// stored nor sent.
		/// </summary>
		public void Set(string section, string key, object val, bool send = true) {
			string cacheKey = uid + "." + section + "." + key;
			// Parsed numbers arrive as long, so a key first stored as int stays int. For example,
			// 7L for a key indexed ":hp-i:" is saved with SetInt, which keeps GetInt and the i
			// code in step.
			if (val is long && keysCache.ContainsKey(section) && keysCache[section].IndexOf(":" + key + "-i:") != -1) val = (int)(long)val;
			if (val is string) {
				UnityEngine.PlayerPrefs.SetString(cacheKey, (string)val);
				UpdateCache(section, key, "s", val);
			} else if (val is long) {
				UnityEngine.PlayerPrefs.SetString(cacheKey, ((long)val).ToString());
				UpdateCache(section, key, "l", val);
			} else if (val is int) {
				UnityEngine.PlayerPrefs.SetInt(cacheKey, (int)val);
				UpdateCache(section, key, "i", val);
			} else if (val is List<int>) {
				string strv = string.Join(",", ((List<int>)val).Select(x => x.ToString()).ToArray());
				UnityEngine.PlayerPrefs.SetString(cacheKey, strv);
				UpdateCache(section, key, "ai", val);
			} else if (val is List<string>) {
				string strv = string.Join(",", ((List<string>)val).ToArray());
				UnityEngine.PlayerPrefs.SetString(cacheKey, strv);
				UpdateCache(section, key, "as", val);
			} else if (val is List<ParseNode>) {
				string strv = string.Empty;
				foreach(var item in (List<ParseNode>)val) {
					if (item.token != ParseToken.Int) continue;
					if (strv != string.Empty) strv += ",";
					strv += item.value.ToString();
				}
				UnityEngine.PlayerPrefs.SetString(cacheKey, strv);
				UpdateCache(section, key, "ai", val);
			} else if (val is Dictionary<string, int>) {
				// Saved as flat pairs, so {a:3, b:5} becomes "a,3,b,5", the layout GetIntDict
				// reads back.
				Dictionary<string, int> dict = (Dictionary<string, int>)val;
				string strv = string.Empty;
				foreach(var kv in dict) {
					if (strv != string.Empty) strv += ",";
					strv = strv + kv.Key + "," + kv.Value.ToString();
				}
				UnityEngine.PlayerPrefs.SetString(cacheKey, strv);
				UpdateCache(section, key, "mi", val);
			} else {
				Debug.LogErrorf("[stub]setting unknown type: {0}.{1}={2} (type={3})", section, key, val, val != null ? val.GetType().ToString() : "<null>");
				return;
			}

			if (send) Send(section, key, val);
		}

		/// <summary>
		/// Reads the whole int map, replaces one entry, writes the map back and always queues it.
		/// </summary>
		public void Set(string section, string key, string k, int amount) {
			var entries = GetIntDict(section, key);
			entries[k] = amount;
			Set(section, key, entries, true);
		}

		public bool HasSection(string section) {
			return keysCache.ContainsKey(section);
		}

		public string GetStr(string section, string key) {
			string compk = uid + "." + section + "." + key;
			string val = UnityEngine.PlayerPrefs.GetString(compk);
			return val;
		}

		public int GetInt(string section, string key) {
			string compk = uid + "." + section + "." + key;
			int val = UnityEngine.PlayerPrefs.GetInt(compk);
			return val;
		}

		public int GetInt(string section, string key, int idx) {
			var list = GetIntList(section, key);
			// An index at or past the end of the list gives 0.
			if (idx < list.Count) return list[idx];
			return 0;
		}

		public int GetInt(string section, string key, string subk) {
			var entries = GetIntDict(section, key);
			if (entries.ContainsKey(subk)) return entries[subk];
			return 0;
		}

		/// <summary>
		/// An absent key reads as 0, so the first Inc stores just amount; the result is queued for
		/// the reply.
		/// </summary>
		public void Inc(string section, string key, int amount) {
			Set(section, key, GetInt(section, key) + amount);
		}

		public void Inc(string section, string key, long amount) {
			Set(section, key, GetLong(section, key) + amount);
		}

		public void Inc(string section, string key, string k, int amount) {
			var entries = GetIntDict(section, key);
			if (entries.ContainsKey(k)) {
				entries[k] += amount;
			} else {
				entries[k] = amount;
			}
			Set(section, key, entries);
		}

		/// <summary>
		/// Empty or missing reads as 0; any other text goes through long.Parse, which throws if it
		/// is not a number.
		/// </summary>
		public long GetLong(string section, string key) {
			string strv = GetStr(section, key);
			return string.IsNullOrEmpty(strv) ? 0 : long.Parse(strv);
		}

		public List<int> GetIntList(string section, string key) {
			string strv = GetStr(section, key);
			List<int> list = new List<int>();
			if (string.IsNullOrEmpty(strv)) return list;
			string[] vals = strv.Split(new char[]{','});
			for (int i = 0; i < vals.Length; ++i) {
				list.Add(int.Parse(vals[i]));
			}
			return list;
		}

		public List<string> GetStrList(string section, string key) {
			string strv = GetStr(section, key);
			List<string> list = new List<string>();
			if (string.IsNullOrEmpty(strv)) {
				return list;
			}
			string[] vals = strv.Split(new char[]{','});
			for (int i = 0; i < vals.Length; ++i) {
				list.Add(vals[i]);
			}
			return list;
		}

		/// <summary>
		/// Reads flat pairs back, so "a,3,b,5" gives {a:3, b:5}; when a name repeats, its last
		/// count wins.
		/// </summary>
		public Dictionary<string, int> GetIntDict(string section, string key) {
			string strv = GetStr(section, key);
			Dictionary<string, int> dict = new Dictionary<string, int>();
			if (string.IsNullOrEmpty(strv)) return dict;
			string[] vals = strv.Split(new char[]{','});
			for (int i = 0; i < vals.Length; i += 2) {
				dict[vals[i]] = int.Parse(vals[i+1]);
			}
			return dict;
		}

		public string ReqStr(string key, string dflt) {
			if (!request.ContainsKey(key)) return dflt;
			return ReqStr(key);
		}

		public string ReqStr(string key) {
			return (string)request[key];
		}

		public int ReqInt(string key, int dflt) {
			if (!request.ContainsKey(key)) return dflt;
			return ReqInt(key);
		}

		/// <summary>
		/// Payload numbers are boxed longs, so they are unboxed as long before narrowing. A missing
		/// key throws KeyNotFoundException, unlike the overload that takes dflt.
		/// </summary>
		public int ReqInt(string key) {
			return (int)((long)request[key]);
		}

		/// <summary>
		/// Keeps only the Int nodes of a parsed list argument, in payload order.
		/// </summary>
		public List<int> ReqIntList(string key) {
			List<int> list = new List<int>();
			var ll = request[key] as List<ParseNode>;
			for (int i = 0; i < ll.Count; ++i) {
				var item = ll[i];
				if (item.token != ParseToken.Int) continue;
				list.Add((int)((long)ll[i].value));
			}
			return list;
		}

		/// <summary>
		/// Runs when a uid has no saved sections and after ResetData wipes the store.
		/// </summary>
		public abstract void InitData();
		/// <summary>
		/// Called by the public Execute after the payload is loaded and before the reply is
		/// formatted.
		/// </summary>
		public abstract void Execute(string msgId);
	}

}
