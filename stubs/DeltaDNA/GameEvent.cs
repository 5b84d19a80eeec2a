// Stand-in for the DeltaDNA SDK's GameEvent (DeltaDNA): a named analytics event and its parameters.
// Note the global namespace has its own GameEvent enum; write DeltaDNA.GameEvent there.
using System.Collections.Generic;

namespace DeltaDNA
{
	public class GameEvent
	{
		public GameEvent(string name)
		{
			Name = name;
			Parameters = new Dictionary<string, object>();
		}

		public string Name { get; private set; }

		public Dictionary<string, object> Parameters { get; private set; }

		public GameEvent AddParam(string key, object value)
		{
			Parameters[key] = value;
			return this;
		}
	}
}
