/*
 * Forwards calls made on this component, with no argument, an int or a string, to delegates
 * assigned by other code, passing itself as the sender. Each call does nothing when its delegate
 * is unset.
 */
using UnityEngine;

namespace DALBEVEL {
	public class EventProxy : MonoBehaviour {
		public delegate void Callback(EventProxy ep);
		public delegate void IntCallback(EventProxy ep, int v);
		public delegate void StringCallback(EventProxy ep, string s);
		
		public Callback onHidden { get; set; }
		public Callback onShown { get; set; }
		public IntCallback onIntEvent { get; set; }
		public StringCallback onStringEvent { get; set; }

		public void OnHidden() {
			if (onHidden != null)
				onHidden(this);
		}

		public void OnShown() {
			if (onShown != null)
				onShown(this);
		}
		
		public void OnIntEvent(int v) {
			if (onIntEvent != null)
				onIntEvent(this, v);
		}

		public void OnStringEvent(string s) {
			if (onStringEvent != null)
				onStringEvent(this, s);
		}
	}
}
