/*
 * Fills one clan member row from a PlayerPublicProfile and forwards ClickableDuration pointer
 * events to callbacks given in Configure. Configure shows name, level, rank, score and mask. For
 * rows other than the local player, it also reads PlayerProfile activity and party data to show an
 * away marker or party slots. Start wires the clickable handlers, and each Configure leaves the
 * row deselected.
 */
using UnityEngine;
using UnityEngine.UI;

namespace DALBEVEL
{
	[RequireComponent(typeof(ClickableDuration))]
public class ClanMemberRow : MonoBehaviour
{
	public Sprite selfRow;
	public Sprite otherRow;
	public Image backgroundImage;

	public Text memberName;
	public Text memberLevel;
	public Text memberRank;

	public Image memberMask;
	public Text memberEffort;
		
	public GameObject selected;
	public GameObject leaderIcon;
	public MaskLoader maskLoader;

    public GameObject teamContainer;
    public Image[] teamMembers;

    public GameObject away;

    public Color emptyColour;
    public Color fullColour;

    public GameObject joinText;
    public GameObject fullText;

    public GameObject[] effortIcon;

	public PlayerPublicProfile member { get; private set; }
	public bool isSelected { get; private set; }
	/// <summary>
	/// This is backed by isOpen. Configure sets it true only for an available member with an entry
	/// in PartiesByCreator.
	/// </summary>
	public bool isPartyOwner { get { return this.isOpen; } set { this.isOpen = value; } }
	private static string GetText(string key)
	{
		return TextBible.instance.GetText("store_text", key);
	}
	
	private ClanMemberRowAction onDown, onUp, onClick;
	private ClickableDuration clickable;
	private bool isOpen;

	protected virtual void Start()
	{
		this.clickable = GetComponent<ClickableDuration>();
		this.clickable.OnClick = OnClick;
		this.clickable.OnDown = OnPointerDown;
		this.clickable.OnUp = OnPointerUp;
	}

		
	public void Configure(PlayerPublicProfile member, bool isLeader, ClanMemberRowAction onDown, ClanMemberRowAction onUp, ClanMemberRowAction onClick)
	{
		this.member = member;
		this.memberName.text = member.Nickname;
		this.memberLevel.text = member.Level.ToString();
			
		this.memberRank.text = string.Format(TextBible.instance.GetText("general_text", "RANK_SHORT"),Constants.TransformPlayerRank(member.Rank));

	//Effort	
		if(member.Score > -1)
		{
			this.memberEffort.text = Constants.FormatCurrency(member.Score);
		}
		else
		{
			// A score of -1 or lower is shown as "0".
			this.memberEffort.text = "0";
		}

		this.maskLoader.Init("mask_" + member.MaskID);

		PlayerProfile profile = PlayerProfile.instance;
		string playerId = member.PlayerID.ToString();
		bool isMe = profile.publicID == playerId;

        this.isPartyOwner = false;

        this.teamContainer.SetActive(false);
        this.away.SetActive(false);

        // Show effort level icon?
        if (this.effortIcon != null)
        {
            // The icon index comes from the local profile's clanCurrentEffort, so every row
            // configured at the same time shows the same icon.
            var effort = PlayerProfile.instance.clanCurrentEffort;
            var idx = PlayerProfile.convertEffortToIndex(effort);
            for (int j = 0; j < this.effortIcon.Length; j++)
            {
                if (this.effortIcon != null)
                {
                    this.effortIcon[j].SetActive(idx == j);
                }
            }
        }

        bool isAvailable = false;
        string activity = string.Empty;

        // Are we looking at our own row?
        if (!isMe)
        {
			// Are they active?
            if (profile.ClanMemberActivities != null &&
                profile.ClanMemberActivities.ContainsKey(playerId))
            {
                // A timed-out status counts as no activity, and a member is available only with a
                // non-empty activity. Away shows only for ACTIVITY_THIEVING.
                var status = profile.ClanMemberActivities[playerId];
                bool isActive = !status.timedOut;
                activity = isActive ? status.activity : string.Empty;
                isAvailable = isActive && (activity != string.Empty);
                this.away.SetActive(activity == "ACTIVITY_THIEVING");
            }

			// Check their party activity
            if (isAvailable && profile.PartiesByCreator != null && profile.PartiesByCreator.ContainsKey(playerId))
            {
                this.isPartyOwner = true;
                var party = profile.PartiesByCreator[playerId];
                
                var userCount = party.userCount;
                isAvailable = userCount > 0;
                
                // Are they a party leader?
                if (userCount > 0)
                {
                    // Slots appear only for ACTIVITY_LEADING_PARTY, with the first userCount
                    // images in fullColour. For example, 2 users with 4 slots gives two full slots
                    // and the join text, and 4 users gives the full text. Away is hidden in both
                    // cases.
                    if(profile.ClanMemberActivities[playerId].activity == "ACTIVITY_LEADING_PARTY")
                    {
                        this.teamContainer.SetActive(true);
                        
                        this.joinText.SetActive((userCount < teamMembers.Length));
                        this.fullText.SetActive((userCount >= teamMembers.Length));
                        
                        for(int t = 0; t < this.teamMembers.Length; ++t)
                        {
                            this.teamMembers[t].color = (t >= userCount) ? this.emptyColour : this.fullColour;
                        }
                        
                        this.away.SetActive(false);
                    }
                }
            }
        }

        leaderIcon.SetActive(isLeader);
		this.onDown = onDown;
		this.onUp = onUp;
		this.onClick = onClick;
		this.backgroundImage.sprite = isMe ? this.selfRow : this.otherRow;

		// Each Configure ends with the row deselected, so a reused row never keeps an old
		// highlight.
		this.Select(false);
	}
		
	public void Select(bool select)
	{
		this.selected.SetActive(select);
		this.isSelected = select;
	}

	/// <summary>
	/// Callbacks receive a duration and this row. Down always passes 0, up passes the clickable's
	/// current heldTime, and click passes the duration ClickableDuration supplies.
	/// </summary>
	private void OnClick(float duration)
	{
		if (this.onClick != null) { this.onClick(duration, this); }
	}
		
	private void OnPointerDown()
	{
		if (this.onDown != null) { this.onDown(0, this); }
	}
		
	private void OnPointerUp()
	{
		if (this.onUp != null) { this.onUp(this.clickable.heldTime, this); }
	}
		
	/// <summary>
	/// Marks the current press as consumed in ClickableDuration, so the click that follows a hold
	/// is not reported.
	/// </summary>
	public void ConsumeHold()
	{
		this.clickable.ConsumeHold();
	}
}
}
