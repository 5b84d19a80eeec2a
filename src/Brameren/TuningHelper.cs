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
			var names = new List<string>();
			var text = new Dictionary<string, string>();
			data.EnumSections(null, (ds) => {
				var json = new Json().BeginObject();
				var keys = new List<string>();
				ds.Each((key, dv) => keys.Add(key));
				keys.Sort(System.StringComparer.Ordinal);
				for(int i = 0; i < keys.Count; ++i)
					ds.Write(json, keys[i]);
				names.Add(ds.name);
				text[ds.name] = json.EndObject().ToString();
			});
			names.Sort(System.StringComparer.Ordinal);

			var all = new StringBuilder();
			for(int i = 0; i < names.Count; ++i)
				all.Append(names[i]).Append('=').Append(text[names[i]]).Append('\n');
			using(var md5 = MD5.Create()) {
				byte[] hash = md5.ComputeHash(Encoding.UTF8.GetBytes(all.ToString()));
				var sb = new StringBuilder(32);
				for(int i = 0; i < hash.Length; ++i)
					sb.Append(hash[i].ToString("x2"));
				return sb.ToString();
			}
		}
	}
}
