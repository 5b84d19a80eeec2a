using System.Collections.Generic;
using System.Globalization;

namespace Brameren {
	/// <summary>
	/// Tuning for one CSV file, read from the tuning Dataset. The section named after the file
	/// (for example "thief_gadgets") holds "$index", the number of leading fields that key a
	/// record (1 when absent), and one object per tuned record, named by its key fields joined
	/// with '|', that maps column names to the values to use instead. Without that section
	/// nothing is tuned.
	/// </summary>
	public class CsvTuner {
		public const string IndexKey = "$index";

		protected bool enabled;
		protected int indexCount = 1;
		protected Dictionary<string, Dictionary<string, string>> data = new Dictionary<string, Dictionary<string, string>>();
		protected string currentIndex;
		protected int currentIndexCount;

		public CsvTuner(Dataset data, string file) {
			DataSection ds = data != null ? data.GetSection(file) : null;
			if(ds == null || ds.name != file)
				return;

			ds.Get(IndexKey, out indexCount, 1);
			ds.Each((key, dv) => {
				List<ParseNode> columns = dv.value as List<ParseNode>;
				if(dv.type != DataType.Dictionary || columns == null)
					return;
				var record = new Dictionary<string, string>();
				for(int i = 0; i + 1 < columns.Count; ++i) {
					if(columns[i].token != ParseToken.Let)
						continue;
					record[(string)columns[i].value] = Text(columns[i + 1]);
					++i;
				}
				this.data[key] = record;
			});
			enabled = this.data.Count > 0;
		}

		static string Text(ParseNode n) {
			if(n.value is double)
				return ((double)n.value).ToString("R", CultureInfo.InvariantCulture);
			return System.Convert.ToString(n.value, CultureInfo.InvariantCulture);
		}
	}
}
