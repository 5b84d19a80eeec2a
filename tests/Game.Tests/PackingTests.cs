using Brameren;
using Xunit;

namespace Game.Tests {
	public class PackingTests {
		[Fact]
		public void Health16DropsPrecisionPerExponentStep() {
			short packed = Health16.Encode(123456);
			Assert.Equal(1234 | (2 << 12), packed);
			Assert.Equal(123400, Health16.Decode(packed));
			Assert.Equal(4095, Health16.Decode(Health16.Encode(4095)));
		}

		[Fact]
		public unsafe void HashCacheRejectsDuplicatesAndOverflow() {
			int* slots = stackalloc int[2];
			var cache = new HashCache(slots, 2);
			Assert.True(cache.Add("a"));
			Assert.False(cache.Add("a"));
			Assert.True(cache.Add("b"));
			Assert.False(cache.Add("c"));
			Assert.Equal(2, cache.count);
		}

		[Fact]
		public void NickNamesFollowPatternAndLength() {
			Assert.True(RegexHelper.IsValidNickName("Al Bo", true));
			Assert.False(RegexHelper.IsValidNickName("Al  Bo", false));
			Assert.False(RegexHelper.IsValidNickName("Al", true));
			Assert.True(RegexHelper.IsValidNickName("Al", false));
			Assert.False(RegexHelper.IsValidClanTag("TOOLONG"));
			Assert.Equal("a-b", RegexHelper.ReplaceTags("a<i>b", "-"));
		}
	}
}
