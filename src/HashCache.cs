/// <summary>
/// Records up to maxcount distinct hash codes in a caller-supplied int buffer; Add returns false
/// for a repeated hash or when full.
/// </summary>
unsafe struct HashCache {
	public int* cache;
	public int count, maxcount;
	public HashCache(int* cache, int maxcount) {
		this.cache = cache;
		count = 0;
		this.maxcount = maxcount;
	}
	public bool Add(object x) {
		int hash = x.GetHashCode();
		bool already = false;
		for (int i = 0; i < count; ++i) {
			if (cache[i] == hash) {
				already = true;
				break;
			}
		}
		if (already || count == maxcount) return false;
		cache[count++] = hash;
		return true;
	}
}
