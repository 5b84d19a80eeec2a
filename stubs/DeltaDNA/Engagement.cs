// Stand-in for the DeltaDNA SDK's Engagement (DeltaDNA): a request to the engage service at a
// decision point, with its parameters. No engage service is here to send it to, so nothing reads
// them and none is kept.
namespace DeltaDNA
{
	public class Engagement
	{
		public Engagement(string decisionPoint)
		{
		}

		public Engagement AddParam(string key, object value)
		{
			return this;
		}
	}
}
