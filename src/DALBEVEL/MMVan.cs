/*
 * Drives the matchmaking van screen. When invoked it hooks into seating and matchmaking events,
 * and party events in party mode. It then either starts solo matchmaking with hints or waits for
 * the party leader to start. Seat callbacks fill role-dependent player cards, and a sniper facing
 * a thief triggers a versus animation. Once all players are ready, Update requests the round after
 * a one-second delay. PerformDismiss undoes PerformInvoke's subscriptions, so the two must stay
 * paired. Party health is rechecked on profile updates and every four minutes, and a lost party
 * leads to AbandonParty and a back action.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using Brameren;
using UnityEngine;
using UnityEngine.UI;
using Tutorial;

namespace DALBEVEL
{
public class MMVan : UiScreen 
{
    const float showVersusLength = 1.0f;
    const float veeDelay = 1f;
    const int MissingIconsPerPage = 12;

    /// <summary>
    /// Seconds between party activity refreshes (240). PerformInvoke zeroes the accumulator, so the
    /// first refresh comes a full interval after the screen opens.
    /// </summary>
    const float REFRESH_TIMEOUT = 4 * 60;
    float accRefreshActivity = REFRESH_TIMEOUT;
    public GameObject startButton;
    public GameObject bottomBar;

    public GameObject seatNorthWest;
    public GameObject seatNorthEast;
    public GameObject seatSouthWest;
    public GameObject seatSouthEast;
    public GameObject seatSniper;

    public GameObject fileNorthWest;
    public GameObject fileNorthEast;
    public GameObject fileSouthWest;
    public GameObject fileSouthEast;

    public GameObject progressText;
    public GameObject hintRoot;
    public Animator hintAnim;
    public Text hintText;
    public GameObject hintIcons;
    public Image[] hintIcon;

    public GameObject enableOnStart;
    public float enableOnStartDelay;
    public GameObject showVersusRoot;
    public AnimBoolParam showVersusParam;

    /// <summary>
    /// Lets the inspector choose which animator bool RaiseVees sets, and to what value, when the
    /// versus display appears.
    /// </summary>
    [Serializable]
    public struct AnimBoolParam
    {
        public Animator animator;
        public string boolName;
        public bool boolValue;
    }

    float _veeTimer = 0;

    /// <summary>
    /// Counts down from veeDelay after OnAllPlayersReady; Update requests the round when it reaches
    /// zero.
    /// </summary>
    float _allPlayersReadyTimeout = 0;

    public ClanChat clanChat;
    internal Matchmaking matchmaking;

    /// <summary>
    /// Checked at the end of PerformInvoke: if already true, the party-start path runs immediately
    /// instead of waiting for OnStartReceived.
    /// </summary>
    public static bool isStarted = false;
    /// <summary>
    /// When true on a party invoke, the forced-party notice is shown instead of hints.
    /// </summary>
    public static bool wasPartyStartedInEquip = false;
    bool isPartyMode = false;
    bool partyStarted = false;
    bool partyCancelled = false;
    /// <summary>
    /// Lets Update request the round once per invocation; PerformDismiss resets it.
    /// </summary>
    bool requestedLoadLevel = false;
    bool allPlayersReady = false;
    /// <summary>
    /// Returned by OnBackButtonPressed. It is true from late in PerformInvoke until a network error
    /// clears it.
    /// </summary>
    bool blockBack = false;
    /// <summary>
    /// Set once the versus sequence has run, or when a party invoke shows no hints. It keeps
    /// RaiseVees from starting.
    /// </summary>
    bool _hintsCleared = false;
    bool _veesRaised = false;


    /// <summary>
    /// Filled by EditorShowMissingHintIcons with distinct hint icon names that are in no sprite
    /// bank, in the order found.
    /// </summary>
    private List<string>    _missingIcons = null;
    private int             _missingIconPage = 0;
    private int             _numMissingIconPages = 0;

    public GameObject       _editorWarningBubble = null;
    public Text             _missingIconTitle = null;
    public Text             _missingIconUI = null;


    /// <summary>
    /// Hides every seat and file card before first display; PerformInvoke hides them again on each
    /// invoke.
    /// </summary>
    protected new void Awake() 
    {
        base.Awake();
        seatNorthWest.SetActive(false);
        seatNorthEast.SetActive(false);
        seatSouthWest.SetActive(false);
        seatSouthEast.SetActive(false);
        seatSniper.SetActive(false);

        fileNorthWest.SetActive(false);
        fileNorthEast.SetActive(false);
        fileSouthWest.SetActive(false);
        fileSouthEast.SetActive(false);
        this.clanChat.gameObject.SetActive(false);
    }

    /// <summary>
    /// Subscribes only if Director exists at enable time; OnDisable removes the same handler.
    /// </summary>
    protected void OnEnable() 
    {
        Director director = Director.instance;
        if(null != director)
        {
            director.onNoteable += OnNoteableEvent;
        }
    }


    protected void OnDisable() 
    {
        Director director = Director.instance;
        if (null != director)
        {
            director.onNoteable -= OnNoteableEvent;
        }
    }

    /// <summary>
    /// Stops listening for party start only when back is not refused by returning blockBack.
    /// </summary>
    public override bool OnBackButtonPressed()
    {
        if(!blockBack)
            PlayerProfile.instance.Party.OnStartReceived  -= OnPartyStarted;
        return blockBack;
    }


    /// <summary>
    /// Always cancels matchmaking and lets back through. The first error in party mode abandons the
    /// party and marks it cancelled, which also halts Update and switches AbandonParty to its
    /// connection-lost message. Later errors, or any error outside a party, return BackOut.
    /// </summary>
    public override NetworkErrorMethod OnNetworkError()
    {
        matchmaking.Cancel();
        blockBack = false;
        if(isPartyMode && !partyCancelled)
        {
            partyCancelled = true;
            AbandonParty();
            return NetworkErrorMethod.Default;
        }
        return NetworkErrorMethod.BackOut;
    }

    /// <summary>
    /// Waits four seconds, then polls each frame until the status lies between Matched and Matched2
    /// inclusive, which relies on the enum's declared order.
    /// </summary>
    IEnumerator ShowHints() {
        yield return new WaitForSeconds(4.0f);
        while(matchmaking == null || matchmaking.status < Matchmaking.Status.Matched || matchmaking.status > Matchmaking.Status.Matched2) {
            yield return null;
        }

        // Element 0 is the hint text and each later element is an icon sprite name. Icon slots
        // past the last name stay hidden, and names beyond the slot count are ignored.
        string[] hints = Constants.GameGlobals.ResolveHint(Constants.GameGlobals.ChooseRandomHint(Matchmaking.matchRole));
        hintText.text = hints[0];
        for(int i = 0; i < hintIcon.Length; i++) {
            hintIcon[i].gameObject.SetActive(false);
            if(i < hints.Length - 1) {
                LoadHint(hintIcon[i], hints[i + 1]);
            }
        }
        hintIcons.SetActive(hints.Length > 1);
        hintRoot.SetActive(true);
        hintAnim.SetBool("fadeOut", false);
    }

    /// <summary>
    /// Collects icon names used by every sniper and thief hint that no sprite bank holds, skipping
    /// duplicates. It then shows the bubble with the first page, or hides it when nothing is
    /// missing.
    /// </summary>
    private void EditorShowMissingHintIcons()
    {
        _missingIcons = new List<string>();
        
        for(int i = 0; i < Constants.GameGlobals.sniperHintCount; i++)
        {
            string hintKey = Constants.GameGlobals.GetHintKey(GameRole.Sniper, i);
            string[] hints = Constants.GameGlobals.ResolveHint(hintKey);

            for(int h = 1; h < hints.Length; h++)
            {
                string hint = hints[h];

                if (Core.instance.IsSpriteInBanks(hint))
                    continue;

                if (_missingIcons.Contains(hint))
                    continue;
                
                _missingIcons.Add(hint);
            }            
        }

        for (int i = 0; i < Constants.GameGlobals.thiefHintCount; i++)
        {
            string hintKey = Constants.GameGlobals.GetHintKey(GameRole.Thief, i);
            string[] hints = Constants.GameGlobals.ResolveHint(hintKey);

            for (int h = 1; h < hints.Length; h++)
            {
                string hint = hints[h];

                if (Core.instance.IsSpriteInBanks(hint))
                    continue;

                if (_missingIcons.Contains(hint))
                    continue;

                _missingIcons.Add(hint);
            }
        }

        if(_missingIcons.Count == 0)
        {
            _editorWarningBubble.SetActive(false);
        }
        else
        {
            _missingIconPage = 0;
            // Ceiling division: 25 names with 12 per page gives 2 + 1 = 3 pages.
            _numMissingIconPages = (_missingIcons.Count / MissingIconsPerPage) + (_missingIcons.Count % MissingIconsPerPage == 0 ? 0 : 1);

            UpdateMissingIconTitle();
            FillMissingIconPage();

            _editorWarningBubble.SetActive(true);
        }
    }

    public void OnClickEditorMissingHintIcons()
    {
        // Steps forward and wraps to the first page after the last.
        _missingIconPage = (_missingIconPage + 1) % _numMissingIconPages;

        UpdateMissingIconTitle();
        FillMissingIconPage();
    }

    private void UpdateMissingIconTitle()
    {
        _missingIconTitle.text = string.Format("Missing icons {0}/{1}", _missingIconPage + 1, _numMissingIconPages);
    }
    
    private void FillMissingIconPage()
    {
        int stIdx = _missingIconPage * MissingIconsPerPage;
        // Clamps the last page: with 25 names, page index 2 covers index 24 only.
        int enIdx = Mathf.Min(stIdx + MissingIconsPerPage, _missingIcons.Count);

        StringBuilder builder = new StringBuilder();

        for(int i = stIdx; i < enIdx; i++)
        {
            builder.AppendLine(_missingIcons[i]);
        }

        _missingIconUI.text = builder.ToString();
    }

    /// <summary>
    /// The sprite arrives through a callback. The icon is activated only when a sprite was found;
    /// otherwise it stays hidden, as ShowHints left it, and an error is logged.
    /// </summary>
    static void LoadHint(Image icon, string spriteName) {
        Core.instance.LoadSprite(spriteName, (sname, sprite) => {
            if(sprite == null) {
                Brameren.Debug.LogErrorf("{0} is not in a sprite bank. Probably want to copy it into the hintSprites", spriteName);
                return;
            }
            icon.sprite = sprite;
            icon.gameObject.SetActive(true);
        });
    }

    /// <summary>
    /// Shows the localized forced-party message without icons for three seconds, then fades it out.
    /// </summary>
    IEnumerator ShowForced() {
        hintText.text = TextBible.instance.GetText("general_text", "PARTY_FORCED");
        hintIcons.SetActive(false);
        hintRoot.SetActive(true);
        hintAnim.SetBool("fadeOut", false);
        yield return new WaitForSeconds(3f);
        hintAnim.SetBool("fadeOut", true);
    }

    IEnumerator EnableOnStart()
    {
        yield return new WaitForSeconds(this.enableOnStartDelay);
        this.enableOnStart.SetActive(true);
    }

    /// <summary>
    /// Order matters here. blockBack is cleared first and set true only after matchmaking or party
    /// handling is set up. The isStarted check runs last, so the party-start path sees a fully
    /// configured screen.
    /// </summary>
    protected override void PerformInvoke() 
    {
        if(null != this.enableOnStart)
        {
            this.enableOnStart.SetActive(false);
            StartCoroutine(this.EnableOnStart());
        }


        blockBack = false;
        accRefreshActivity = 0;
        hintRoot.SetActive(false);
        #region hide all seats and files
        seatNorthWest.SetActive(false);
        seatNorthEast.SetActive(false);
        seatSouthWest.SetActive(false);
        seatSouthEast.SetActive(false);
        seatSniper.SetActive(false);

        fileNorthWest.SetActive(false);
        fileNorthEast.SetActive(false);
        fileSouthWest.SetActive(false);
        fileSouthEast.SetActive(false);
        #endregion
        // Later calls here and in PerformDismiss use this reference, so it must be set before
        // subscribing to OnAllPlayersReady.
        matchmaking = Core.instance._matchmaking;
        if (null != seating) {
            seating.OnPersonaAdded += this.OnPersonaAdded;
            seating.OnPersonaUpdated += this.OnPersonaUpdated;
            seating.OnPersonaRemoved += OnPersonaRemoved;
        }
        matchmaking.OnAllPlayersReady += OnAllPlayersReady;
        this.isPartyMode = PlayerProfile.instance.Party.inParty;
        partyCancelled = false;
        // Solo play shows hints, and a party started from equip shows the forced notice. Any other
        // party invoke skips hints by marking them cleared.
        if(!isPartyMode) {
            StartCoroutine("ShowHints");
        } else if(wasPartyStartedInEquip) {
            StartCoroutine("ShowForced");
        } else {
            _hintsCleared = true;
        }
        progressText.SetActive(!isPartyMode && (Tutorial.TutorialManager.instance == null || Tutorial.TutorialManager.instance.AreAllGatesCleared()));
        // Solo matchmaking sends an empty party ID; party mode uses the ID from ClanInspect.
        matchmaking.partyID = !isPartyMode ? string.Empty : ClanInspect.partyID;
        if(isPartyMode) {
            PlayerProfile.instance.Party.OnStartReceived += OnPartyStarted;
            PlayerProfile.instance.Party.OnMemberLeft += OnMemberLeft;
            RefreshPartySeating();
        } else {
            eventListener?.OnEvent(Noteable.SelectEasyMatch);
            // Matchmaking is started unless an event listener exists and the status has already
            // reached Matched, so an existing match is not re-initiated.
            if(eventListener == null || (int)matchmaking.status < (int)Matchmaking.Status.Matched) {
                matchmaking.request.difficultyLevel = 0;
                matchmaking.Initiate();          
            }
        }
        AudioController.FindOrLoad().PlayMusic(Matchmaking.matchRole == GameRole.Thief ? MusicTag.Vangame : MusicTag.Vansniper, MusicCue.Intro);
        blockBack = true;
        bool partyLeader = false;
        // Only the party's creator gets the start button. The flag stays false when the party is
        // not in PartiesByID.
        if(isPartyMode && PlayerProfile.instance.PartiesByID != null && PlayerProfile.instance.PartiesByID.ContainsKey(matchmaking.partyID)) {
            partyLeader = PlayerProfile.instance.PartiesByID[matchmaking.partyID].creatorID == PlayerProfile.instance.publicID;
        }

        this.clanChat.gameObject.SetActive(!isPartyMode ? false : true);
        startButton.gameObject.SetActive(partyLeader);
        bottomBar.SetActive(isPartyMode ? true : false);
        if(isPartyMode) {
            clanChat.JoinChat();
        }
        OnInvoked();
        if(isStarted) OnPartyStarted();
    }


    /// <summary>
    /// Reverses PerformInvoke's subscriptions. Matchmaking is cancelled only when the screen was
    /// left with back, so moving on into the round keeps the match.
    /// </summary>
    protected override void PerformDismiss()
    {
        if(null != seating) {
            seating.OnPersonaAdded -= this.OnPersonaAdded;
            seating.OnPersonaUpdated -= this.OnPersonaUpdated;
            seating.OnPersonaRemoved -= OnPersonaRemoved;
        }
        matchmaking.OnAllPlayersReady -= OnAllPlayersReady;
        if(wasDismissedWithBack) {
            matchmaking.Cancel();
        }
        requestedLoadLevel = false;
        allPlayersReady = false;
        partyStarted = false;
        progressText.SetActive(false);
        StopCoroutine("ShowHints");
        hintRoot.SetActive(false);
        if(isPartyMode) {
            clanChat.LeaveChat();
            PlayerProfile.instance.Party.OnStartReceived -= OnPartyStarted;
            PlayerProfile.instance.Party.OnMemberLeft -= OnMemberLeft;
        }
        if(this.wasDismissedWithBack && this.eventListener != null) {
            this.eventListener.OnEvent(Noteable.ExitVan);
        }

        ResetDismissedComponents();
    }


    /// <summary>
    /// Acts only for a party that has not started. The party is abandoned if the player was kicked
    /// from the clan, the party is missing from PartiesByID, the leader has no activity entry, or
    /// the leader is neither active nor in a started heist.
    /// </summary>
    public override void OnPlayerProfileUpdated(PlayerProfile pp) {
        base.OnPlayerProfileUpdated(pp);
        if(isPartyMode && pp.Party.inParty && !partyStarted) {
            pp.CheckIfKickedFromClan();
            if(pp.kickedFromClan) {
                AbandonParty();
            } else {
                if(pp.PartiesByID.ContainsKey(pp.Party.partyID)) {
                    PlayerProfile.PartyData p = pp.PartiesByID[pp.Party.partyID];
                    string partyLeaderId = p.creatorID;
                    if(pp.ClanMemberActivities.ContainsKey(partyLeaderId)) {
                        if(!pp.ClanMemberActivities[partyLeaderId].isActiveOrHeistStarted){
                            AbandonParty();
                        }
                    } else {
                        AbandonParty();
                    }
                } else {
                    AbandonParty();
                }
            }
        }
    }


    /// <summary>
    /// Shows a wait or connection-lost modal depending on partyCancelled, then leaves the party.
    /// The callback swaps that modal for a disbanded message and backs out unless the screen is
    /// already dismissing. The leave result is not examined, so both outcomes take this path.
    /// </summary>
    public void AbandonParty() {
        int modal = -1;
        ModalParams p = new ModalParams();
        p.Type = ModalType.Error;
        if(!partyCancelled) {
            p.Features = ModalFeature.TitlePleaseWait;
            p.Message = GetGeneralText("COMMUNICATING");
        } else {
            p.Title = GetGeneralText("ERROR_TITLE");
            p.Message = GetGeneralText("CONNECTION_LOST");
        }
        Core.instance.ShowModal(out modal, p);
        PlayerProfile pp = PlayerProfile.instance;
        pp.Party.LeaveParty((bool success) => {
            Core.instance.DismissModal(ref modal);
            ModalParams m = new ModalParams();
            m.Type = ModalType.Message;
            m.Features = ModalFeature.Spinner;
            m.Title = GetGeneralText("PARTY_DISBANDED_TITLE");
            m.Message = GetGeneralText("PARTY_DISBANDED_MESSAGE");
            m.Features = ModalFeature.Ok;
            int modalKicked;
            Core.instance.ShowSmallModal(out modalKicked, m);    
            if (null != Director.instance && !isDismissing)
            {
                Director.instance.PerformBackAction(true, 2);
            }
        });
    }

    /// <summary>
    /// Each member is read as a thief persona and placed through OnPersonaAdded. Members with no
    /// human seat in the seating are skipped.
    /// </summary>
    void RefreshPartySeating() {
        Dictionary<string, Dictionary<string, string>> members = PlayerProfile.instance.Party.Members;
        foreach(KeyValuePair<string, Dictionary<string, string>> kvp in members) {
            string id = kvp.Key;
            MatchPersona member = new MatchPersona();
            member.Read(members[id]);
            member.role = GameRole.Thief;
            int seatingIndex = this.seating.FindHumanSeat(id);
            if(seatingIndex != -1) 
            {
                this.OnPersonaAdded(member, seatingIndex);
            }
        }
    }

    /// <summary>
    /// Abandons only when the member who left is the party leader and not the local player.
    /// </summary>
    void OnMemberLeft(string id) {
        PlayerProfile pp = PlayerProfile.instance;
        if(id != pp.publicID && pp.PartiesByID.ContainsKey(pp.Party.partyID)) {
            PlayerProfile.PartyData p = pp.PartiesByID[pp.Party.partyID];
            string partyLeaderId = p.creatorID;
            if(partyLeaderId == id) {
                AbandonParty();
            }
        }
    }

    /// <summary>
    /// Removes itself from OnStartReceived so a repeated start event does not run it again. It then
    /// records the role-based activity and starts matchmaking under the same condition as the solo
    /// path in PerformInvoke.
    /// </summary>
    void OnPartyStarted() {
        partyStarted = true;
        startButton.SetActive(false);
        bottomBar.SetActive(false);
        this.clanChat.gameObject.SetActive(false);
        PlayerProfile.instance.Party.OnStartReceived -= OnPartyStarted;
        if(Matchmaking.matchRole == GameRole.Thief) {
            PlayerProfile.instance.SetActivity("ACTIVITY_THIEVING");
        } else {
            PlayerProfile.instance.SetActivity("ACTIVITY_SNIPING");
        }
        eventListener?.OnEvent(Noteable.SelectEasyMatch);
        if(eventListener == null || (int)matchmaking.status < (int)Matchmaking.Status.Matched) {
            matchmaking.request.difficultyLevel = 0;
            matchmaking.Initiate();          
        }
        AudioController.FindOrLoad().PlayMusic(Matchmaking.matchRole == GameRole.Thief ? MusicTag.Vangame : MusicTag.Vansniper, MusicCue.Intro);
    }

    protected override void ResetDismissedComponents() 
    {
        OnDismissed();
    }

    /// <summary>
    /// Refuses with a modal when the player is no longer in a party. The buttons are hidden right
    /// after the request so it cannot be sent twice, and a failed start backs out of the screen.
    /// </summary>
    public void OnStartClick() {
        if(!PlayerProfile.instance.Party.inParty) {
            Brameren.Debug.LogError("Attempt to start game when not in party");
            ModalParams m = new ModalParams();
            m.Type = ModalType.Message;
            m.Features = ModalFeature.Spinner;
            m.Title = GetGeneralText("PARTY_YOU_LEFT_TITLE");
            m.Message = GetGeneralText("PARTY_YOU_LEFT_MESSAGE");
            m.Features = ModalFeature.Ok;
            int modalKicked;
            Core.instance.ShowSmallModal(out modalKicked, m);  
            return;
        }
        PlayerProfile.instance.Party.StartGame((bool success) => {
            if(success) {
                OnPartyStarted();
            } else {
                this.OnBackClick();
            }
        });
        startButton.SetActive(false);
        bottomBar.SetActive(false);

    }

    public void OnBackClick()
    {
        if (null != Director.instance && !isDismissing)
        {
            Director.instance.PerformBackAction(false, 1);
        }
    }

    /// <summary>
    /// Does nothing once the party is cancelled. After all players are ready it waits out the
    /// one-second timeout, then notifies the event listener or loads the level directly, once per
    /// invocation.
    /// </summary>
    protected new void Update() {
        if(partyCancelled) {
            return;
        }
        if(allPlayersReady) {
            if((_allPlayersReadyTimeout -= Time.deltaTime) <= 0 && !requestedLoadLevel) {
                if(eventListener != null)
				{
					eventListener.OnEvent(Noteable.RequestPlayRound);
				} else {
					matchmaking.LoadLevel();
				}
                requestedLoadLevel = true;
            }
        }
        if(isPartyMode) {
            //Refresh Party Activity CD
            accRefreshActivity += Time.deltaTime;
            if(accRefreshActivity >= REFRESH_TIMEOUT) {
                PlayerProfile pp = PlayerProfile.instance;
                pp.SetActivity(pp.Party.isPartyLeader(pp.publicID) ? "ACTIVITY_LEADING_PARTY" : "ACTIVITY_IN_PARTY");
                // Subtracting keeps the overshoot: reaching 240.03 seconds leaves 0.03 toward the
                // next refresh. The profile check that follows can abandon the party.
                accRefreshActivity -= REFRESH_TIMEOUT;
                this.OnPlayerProfileUpdated(PlayerProfile.instance);
            }
        }
    }

    /// <summary>
    /// The thief role maps 0 to 3 to the north-west, north-east, south-west and south-east seats.
    /// Other roles use the file cards, with 0 and 1 in the south and 2 and 3 in the north. Any
    /// other index gives null.
    /// </summary>
    GameObject GetSeat(int index) {
        return Matchmaking.matchRole != GameRole.Thief ? (index == 2 ? fileNorthWest : (index == 3 ? fileNorthEast : (index == 0 ? fileSouthWest : (index == 1 ? fileSouthEast : null)))) : (index == 0 ? seatNorthWest : (index == 1 ? seatNorthEast : (index == 2 ? seatSouthWest : (index == 3 ? seatSouthEast : null))));
    }

    private void OnPersonaRemoved(int index) 
    {
        if(index >= 0) 
        {
            GameObject seat = GetSeat(index);
            seat.SetActive(false);
        }
    }

    /// <summary>
    /// Another player's arrival ends the hint display. A sniper seeing a thief starts the versus
    /// animation once and delays that card two seconds.
    /// </summary>
    private void OnPersonaAdded(MatchPersona persona, int seatingIndex) 
    {
        if(matchmaking.persona.publicID != persona.publicID) 
        {
            progressText.SetActive(false);
            hintAnim.SetBool("fadeOut", true);
            StopCoroutine("ShowHints");
            StopCoroutine("ShowForced");
        }
        float delay = 0;
        if(Matchmaking.matchRole == GameRole.Sniper && persona.role == GameRole.Thief) 
        {
            if(!_hintsCleared && !_veesRaised) {
                StartCoroutine(this.RaiseVees());
            }
            delay = 2f;
        }
        StartCoroutine(coOnPersonaAdded(persona, seatingIndex, delay));
    }

    /// <summary>
    /// Counts veeDelay (one second) down frame by frame, then shows the versus root and applies the
    /// configured animator bool when both are assigned.
    /// </summary>
    IEnumerator RaiseVees() 
    {
        _veeTimer = veeDelay;
        _veesRaised = true;
        while(0 < _veeTimer) {
            _veeTimer -= Time.deltaTime;
            yield return null;
        }
        _veeTimer = 0;
        if(null != this.showVersusRoot)
        {
            this.showVersusRoot.SetActive(true);
            if(null != this.showVersusParam.animator)
            {
                this.showVersusParam.animator.SetBool(this.showVersusParam.boolName, this.showVersusParam.boolValue);
            }
        }
        _hintsCleared = true;
    }

    /// <summary>
    /// True only for a non-AI persona whose public ID matches the local profile.
    /// </summary>
    static bool IsLocalPlayer(MatchPersona persona) {
        return !persona.ai && PlayerProfile.instance.publicID == persona.publicID;
    }


    /// <summary>
    /// Only refreshes human cards in party mode; seat visibility is left to the add and remove
    /// handlers.
    /// </summary>
    private void OnPersonaUpdated(MatchPersona persona, int seatingIndex) 
    {
        if(isPartyMode && !persona.ai && seatingIndex >= 0) 
        {
            GameObject seat = GetSeat(seatingIndex);
            MMVanCard card = seat.GetComponent<MMVanCard>();

            if(null != card)
            {
                card.Setup(persona);
            }
        }
    }

    private IEnumerator coOnPersonaAdded(MatchPersona persona, int seatingIndex, float delay) 
    {
        if (delay > 0)
        {
            yield return new WaitForSeconds(delay);
        }

        // Thieves go to indexed seats. A non-thief persona fills the single sniper card only when
        // the local role is not sniper.
        if (persona.role == GameRole.Thief) 
        {
            GameObject seat = GetSeat(seatingIndex);
            seat.SetActive(true);
            MMVanCard card = seat.GetComponent<MMVanCard>();
            if (null != card) 
            {
                card.Setup(persona);
            }
        } 
        else if (Matchmaking.matchRole != GameRole.Sniper) 
        {
            seatSniper.SetActive(true);
            MMVanCard card = seatSniper.GetComponent<MMVanCard>();
            if (null != card)
            {
                card.Setup(persona);
            }
        }
            
    }

    /// <summary>
    /// Arms the delayed round request that Update checks.
    /// </summary>
    private void OnAllPlayersReady(MatchResponse response) 
    {
        allPlayersReady = true;
        _allPlayersReadyTimeout = veeDelay;
        
    }

    /// <summary>
    /// A thief automatically accepts any play-round request from the director.
    /// </summary>
    private void OnNoteableEvent(Noteable evt) 
    {
        if(evt == Noteable.RequestPlayRound && Matchmaking.matchRole == GameRole.Thief) 
        {
            eventListener.OnEvent(Noteable.AcceptPlayRound);
        }
    }
}
}
