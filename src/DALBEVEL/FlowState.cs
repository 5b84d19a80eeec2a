/*
 * Data asset describing one flow state: its narrative panel and UI screen, how and after what
 * delay the nav bar moves, UI overlay and post-move invoke flags, animator speed and music.
 */
using UnityEngine;
using System.Collections.Generic;

using Translation=System.Collections.Generic.KeyValuePair<string, System.Collections.Generic.KeyValuePair<string, string>>;

namespace DALBEVEL {
	public class FlowState : ScriptableObject {
		public enum NavBarAction {
			Hide,
			Show,
			ShowMoveStart,
			ShowMoveEnd,
			HideMoveStart,
			HideMoveEnd
		};
		
		public NarrativePanel.PanelType _panelType;
		public string _uiScreen;
		public NavBarAction _navBarAction;
		public float _navBarActionDelay;
		public bool _invokeUiPostMove;
		public bool _overlayUI;
		public float _mecanimSpeed = 1.0f;
		public MusicTag _musicTag;
	}
}
