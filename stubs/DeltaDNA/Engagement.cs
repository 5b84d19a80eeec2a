// Stand-in for the DeltaDNA SDK's Engagement (DeltaDNA): a request to the engage service at a
// decision point, with its parameters.
using System.Collections.Generic;

namespace DeltaDNA
{
	public class Engagement
	{
		public Engagement(string decisionPoint)
		{
			DecisionPoint = decisionPoint;
			Parameters = new Dictionary<string, object>();
		}

		public string DecisionPoint { get; private set; }

		public Dictionary<string, object> Parameters { get; private set; }

		public Engagement AddParam(string key, object value)
		{
			Parameters[key] = value;
			return this;
		}
	}
}
