using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace Brameren {
	/// <summary>
	/// Looks over the tuning Dataset for Meta, which reloads the game data when the checksum
	/// moves.
	/// </summary>
	public class TuningHelper {
		readonly Dataset data;

		public TuningHelper(Dataset data) {
			this.data = data;
		}

		/// <summary>
		/// MD5 (hex) of every section's values, in name order, as they would be sent.
		/// </summary>
		public string CalcChecksum() {
			var text = new SortedDictionary<string, string>(System.StringComparer.Ordinal);
			data.EnumSections(null, (ds) => {
				var keys = new List<string>();
				ds.Each((key, dv) => keys.Add(key));
				keys.Sort(System.StringComparer.Ordinal);
				var json = new Json().BeginObject();
				foreach(string key in keys)
					ds.Write(json, key);
				text[ds.name] = json.EndObject().ToString();
			});

			var all = new StringBuilder();
			foreach(var kv in text)
				all.Append(kv.Key).Append('=').Append(kv.Value).Append('\n');
			return System.Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(all.ToString()))).ToLowerInvariant();
		}
	}
}
