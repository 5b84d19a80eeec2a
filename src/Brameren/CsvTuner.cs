using System.Collections.Generic;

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
				if(dv.type != DataType.Dictionary)
					return;
				var record = new Dictionary<string, string>();
				ds.Get(key, record);
				this.data[key] = record;
			});
			enabled = this.data.Count > 0;
		}
	}
}
