/*
 * Displays one clan in a join list and tints its background by whether the player's level meets
 * the clan's minimum. The row forwards press, release and click events from its ClickableDuration
 * to callbacks set by Configure, passing itself along with a duration.
 */
using UnityEngine;
using UnityEngine.UI;

namespace DALBEVEL {
	[RequireComponent(typeof(ClickableDuration))]
	public class JoinClanRow : MonoBehaviour {
		static private string GetText(string key) {
			return TextBible.instance.GetText("store_text", key);
		}
		public Text clanName;
		public Text minLevel;
		public Text memberCount;
		public GameObject selected;
		public Image background;
		public Image selectedBackground;
		public Color canJoinColor = Color.white;
		public Color noJoinColor = Color.red;
		public Color canJoinSelectedColor = Color.white;
		public Color noJoinSelectedColor = Color.red;
		public CachedClan clan {
			get;
			private set;
		}
		public bool isSelected {
			get;
			private set;
		}
		private JoinClanRowAction onDown;
		private JoinClanRowAction onUp;
		private JoinClanRowAction onClick;
		private ClickableDuration clickable;
		
		/// <summary>
		/// The clickable is looked up in Start, so OnPointerUp and ConsumeHold depend on Start
		/// having run first.
		/// </summary>
		protected virtual void Start() {
			clickable = GetComponent<ClickableDuration>();
			clickable.OnClick = OnClick;
			clickable.OnDown = OnPointerDown;
			clickable.OnUp = OnPointerUp;
		}
		public void Configure(CachedClan clan, JoinClanRowAction onDown, JoinClanRowAction onUp, JoinClanRowAction onClick) {
			this.clan = clan;
			clanName.text = clan.name;
			minLevel.text = clan.minLevel.ToString();
			int maxMembers = Constants.GameGlobals.clanMaxMembers;
			// With a maximum of 20, a clan with 20 or more members shows the CLAN_FULL text, and
			// one with 12 shows "12/20".
			memberCount.text = (clan.numMembers >= maxMembers) ? GetText("CLAN_FULL") : (clan.numMembers.ToString() + "/" + maxMembers.ToString());
			this.onDown = onDown;
			this.onUp = onUp;
			this.onClick = onClick;
			PlayerProfile pp = PlayerProfile.instance;
			bool canJoin = clan.minLevel <= pp.Level;
			background.color = canJoin ? canJoinColor : noJoinColor;
			selectedBackground.color = canJoin ? canJoinSelectedColor : noJoinSelectedColor;
			// A reconfigured row always starts out unselected.
			Select(false);
		}
		public void Select(bool select) {
			selected.SetActive(select);
			isSelected = select;
		}
		private void OnClick(float duration) {
			if(onClick != null) {
				onClick(duration, this);
			}
		}
		private void OnPointerDown() {
			if(onDown != null) {
				// A press has no duration yet, so 0 is passed.
				onDown(0, this);
			}
		}
		private void OnPointerUp() {
			if(onUp != null) {
				// On release, the clickable's held time is passed so the callback can tell a tap
				// from a hold.
				onUp(clickable.heldTime, this);
			}
		}
		public void ConsumeHold() {
			clickable.ConsumeHold();
		}
	}
}
