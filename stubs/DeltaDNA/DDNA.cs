// Stand-in for the DeltaDNA SDK's DDNA analytics client (DeltaDNA): there is no collect or engage
// service here. Recorded events are kept in memory, in order, in RecordedEvents; an engagement
// request answers with no engagement.
using System;
using System.Collections.Generic;

namespace DeltaDNA
{
	public class DDNA : Singleton<DDNA>
	{
		public readonly List<GameEvent> RecordedEvents = new List<GameEvent>();

		public DDNA()
		{
			UserID = Guid.NewGuid().ToString();
		}

		public string UserID { get; private set; }

		public bool HasStarted { get; private set; }

		public void StartSDK(string environmentKey, string collectURL, string engageURL)
		{
			HasStarted = true;
		}

		public void RecordEvent(GameEvent gameEvent)
		{
			RecordedEvents.Add(gameEvent);
		}

		// No engage service answers, so the request completes with the engagement as sent: no
		// response and nothing to act on.
		public void RequestEngagement(Engagement engagement, Action<Engagement> onCompleted, Action<Exception> onError)
		{
			onCompleted(engagement);
		}
	}
}
