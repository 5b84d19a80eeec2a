/*
 * Drives a profile screen with two switchable views: a stats view that fills three pooled blocks
 * of label/value rows from the player profile, and a titles view that lists held titles followed
 * by unearned definitions and lets the player select and assign one. Switching views clears and
 * deactivates the old root, then rebuilds the new one from PlayerProfile.instance. PerformInvoke
 * and PerformDismiss bracket each session by wiring speech events, driving the show animator and
 * closing any open keyboard. A _mrThumb character appears beside the title bubble and talks while
 * its text is spoken. Update polls for that character becoming visible, for an emote timeout and
 * for keyboard completion. The helper classes pool and fill stat rows, render one title entry and
 * draw a two-part progress bar.
 */
using UnityEngine;
using System.Collections.Generic;

using Text = UnityEngine.UI.Text;
using Image = UnityEngine.UI.Image;

namespace DALBEVEL
{
  /// <summary>
  /// _currentView holds whichever of _statsRoot or _titlesRoot is live, and the update and clear
  /// helpers branch on that reference.
  /// </summary>
  class ProfileScreen
    : UiScreen
  {
    // -------------------------------------
    // STATS
    // -------------------------------------

    public GameObject   _statsRoot;
    /// <summary>
    /// Each scroll view is reset to the top (normalized 1.0) whenever its view is rebuilt.
    /// </summary>
    public UnityEngine.UI.ScrollRect   _statsScroll;
    /// <summary>
    /// The three blocks are filled in the order general, thief, sniper by UpdateStats and emptied
    /// together by ClearStatsView.
    /// </summary>
    public ProfileStatBlock _generalStats;
    public ProfileStatBlock _thiefStats;
    public ProfileStatBlock _sniperStats;

    // -------------------------------------
    // TITLES
    // -------------------------------------

    public GameObject   _titlesRoot;
    public UnityEngine.UI.ScrollRect   _titlesScroll;
    /// <summary>
    /// The children of _titlesParent act as a pool: UpdateTitles initialises them by index and
    /// instantiates _titlePrefab only when it runs past the existing count.
    /// </summary>
    public Transform    _titlesParent;
    public ProfileTitle   _titlePrefab;
    /// <summary>
    /// The bubble's root, animation and three texts describe whichever title is selected;
    /// UpdateTitleBubble fills them, and ShowTitleBubble and HideTitleBubble play its clips.
    /// </summary>
    public GameObject   _titleBubbleRoot;
    public Animation    _titleBubbleAnimation;
    public Text _titleBubbleHeading;
    public Text _titleBubbleDate;
    public Text _titleBubbleContent;
    /// <summary>
    /// The assign button is shown only in the titles view; its label switches between the ASSIGN
    /// and UNASSIGN texts depending on whether the selected entry is the active one.
    /// </summary>
    public UnityEngine.UI.Button assignTitleButton;
    public UnityEngine.UI.Text assignTitleButtonText;

    // -------------------------------------
    // ANIMATION 
    // -------------------------------------

    public Animator _animator;
    public string thiefPoseParam;

    public Color _activateTitleColour = Color.white;

    public MrThumb _mrThumb;
    /// <summary>
    /// Seconds left before the happy emote reverts to idle; Update counts it down, and zero means
    /// no emote is pending.
    /// </summary>
    private float _thumbEmoteTimer = 0f;
    /// <summary>
    /// Duration loaded into _thumbEmoteTimer by BeHappy; with the default of 1, the character
    /// returns to idle after about one second of frames.
    /// </summary>
    public float _happinessEmoteTime = 1f;

    /// <summary>
    /// Set when a bubble show was requested while _mrThumb was hidden; Update keeps retrying
    /// ShowTitleBubble until the character reports Visible, and HideTitleBubble cancels the
    /// request.
    /// </summary>
    private bool _titleBubbleWaitingForThumb = false;

    // -------------------------------------
    // RENAMING
    // -------------------------------------

    public Animator     _renameDialogue;

    public GameObject   _editorOnlyRename;
    /// <summary>
    /// Supplies the typed name for OnRenameDoneEditor.
    /// </summary>
    public Text _editorOnlyRenameText;

    // -------------------------------------
    // IMPLEMENTATION
    // -------------------------------------

    private ProfileTitle  _selectedTitle = null;
    /// <summary>
    /// _selectedTitle is the entry highlighted in the list and described in the bubble, and
    /// _activeTitle is the one assigned to the profile. Both can point to the same entry, which
    /// makes the button read UNASSIGN.
    /// </summary>
    private ProfileTitle  _activeTitle = null;

    /// <summary>
    /// ComputeGadgetStats fills these totals and favourites from the inventory before each stats
    /// rebuild; the favourite references stay null until an item of that type is seen.
    /// </summary>
    private int _sniperGadgetsUsed = 0;
    private int _thiefGadgetsUsed = 0;
    private Constants.Commodity _mostUsedSniperGadget = null;
    private Constants.Commodity _mostUsedThiefGadget = null;

    /// <summary>
    /// The displayed view root. It is null until the first PerformInvoke selects the stats view.
    /// </summary>
    private GameObject  _currentView;

    /// <summary>
    /// Non-null while a touch keyboard session is open; Update polls it to completion and
    /// PerformDismiss closes it.
    /// </summary>
    private TouchScreenKeyboard _keyboard;
    
    // -------------------------------------
    // IMPLEMENTATION 
    // -------------------------------------

    private void RegisterSpeechBubbles()
    {
      // Hooks the bubble's TalkyText events so the character speaks while text is revealed. This
      // must be balanced by DeregisterSpeechBubbles in PerformDismiss, because each += adds
      // another handler.
      TalkyText speechBubbleContent = _titleBubbleContent.GetComponent<TalkyText>();
      speechBubbleContent.OnBeginSpeaking += OnSpeechBegin;
      speechBubbleContent.OnFinishSpeaking += OnSpeechEnd;
    }

    private void DeregisterSpeechBubbles()
    {
      TalkyText speechBubbleContent = _titleBubbleContent.GetComponent<TalkyText>();
      speechBubbleContent.OnBeginSpeaking -= OnSpeechBegin;
      speechBubbleContent.OnFinishSpeaking -= OnSpeechEnd;
    }

    private void OnSpeechBegin()
    {
      // Speaking starts only if the character is already on screen, but ending speech always
      // returns it to idle.
      if(null != _mrThumb && (true == _mrThumb.Visible))
      {
        _mrThumb.Speak();
      }
    }

    private void OnSpeechEnd()
    {
      if(null != _mrThumb)
      {
        _mrThumb.Idle();
      }
    }

    private void BeHappy()
    {
      if(null != _mrThumb)
      {
        _mrThumb.BeHappy();
        // Arms the countdown that Update uses to return the character to idle.
        _thumbEmoteTimer = _happinessEmoteTime;
      }
    }

    // -------------------------------------
    // UNITY CALLBACKS
    // -------------------------------------

    protected void Update()
    {
      // Retries a pending bubble show each frame until the character is visible; ShowTitleBubble
      // clears the flag once the clip plays.
      if(true == _titleBubbleWaitingForThumb && (true == _mrThumb.Visible))
      {
        ShowTitleBubble();
      }

      if(0f < _thumbEmoteTimer)
      {
        // Clamping at zero makes the idle transition fire once. With 0.05 left and a 0.1 frame,
        // the timer becomes 0 and Idle runs, and on later frames the outer check fails.
        _thumbEmoteTimer = Mathf.Max(0f, _thumbEmoteTimer - Time.deltaTime);
        if(0f >= _thumbEmoteTimer && (true == _mrThumb.Visible))
        {
          _mrThumb.Idle();
        }
      }

      // done becomes true on both submit and cancel, so wasCanceled decides whether the text is
      // applied. The reference is dropped either way so that a new session can open.
      if(null != _keyboard && _keyboard.done)
      {
        if(false == _keyboard.wasCanceled)
        {
          RenamePlayer(_keyboard.text);
        }
        _keyboard = null;
      }
    }

    // -------------------------------------
    // FORMATTING 
    // -------------------------------------

    private string GetText(string key)
    {
      // Every profile label is looked up by key in the profile_text table.
      return (TextBible.instance.GetText(@"profile_text", key));
    }
    
    // -------------------------------------
    // VIEWS 
    // -------------------------------------

    private void UpdateUI(PlayerProfile pp)
    {
      // Rebuilds only the current view; any other root leaves the screen unchanged.
      if(_currentView == _statsRoot)
      {
        UpdateStats();
      }
      else if(_currentView == _titlesRoot)
      {
        UpdateTitles();
      }
    }

    private void ShowView(GameObject root)
    {
      // Reselecting the same root still rebuilds it when it has been deactivated, as OnHidden
      // does, so reopening the screen repopulates the remembered view.
      if(_currentView != root || (false == root.activeInHierarchy))
      {
        if(null != _currentView)
        {
          // The old view is cleared before switching, so its pooled rows and selection state start
          // empty the next time it is built.
          ClearView(_currentView);
          _currentView.SetActive(false);
        }

        _currentView = root;
        _currentView.SetActive(true);
        UpdateUI(PlayerProfile.instance);
      }
    }

    private void ClearView(GameObject root)
    {
      if(root == _statsRoot)
      {
        ClearStatsView();
      }
      else if (root == _titlesRoot)
      {
        ClearTitlesView();
      }
    }

    public void OnOpenRename()
    {
      // The touch keyboard opens only when none is open, the screen is not dismissing and the
      // platform supports one. The rename dialogue is shown regardless, so on other platforms it
      // appears with no keyboard session.
      if(null == _keyboard &&
         (false == isDismissing) &&
         TouchScreenKeyboard.isSupported)
      {
        if(null == _keyboard)
        {
          _keyboard = TouchScreenKeyboard.Open(string.Empty, TouchScreenKeyboardType.ASCIICapable);
        }
      }

      _renameDialogue.SetBool(_animIdShow, true);
    }

    public void OnRenameDoneEditor()
    {
      // Applies whatever name the editor text field holds, then closes the dialogue through
      // RenamePlayer.
      RenamePlayer(_editorOnlyRenameText.text);
    }

    private void RenamePlayer(string name)
    {
      PlayerProfile profile = PlayerProfile.instance;
      if(null != profile)
      {
        // The outcome arrives later through OnPlayerRenamed, but the dialogue below is closed at
        // once without waiting for it.
        profile.RenamePlayer(name, false, OnPlayerRenamed);
      }

      _renameDialogue.SetBool(_animIdShow, false);
    }

    private void OnPlayerRenamed(string error, string result)
    {
      // Only a non-empty error shows a modal, and result is then used as a key into the
      // error_codes_text table for its message. Success gives no feedback here.
      if(false == string.IsNullOrEmpty(error))
      {
        ModalParams modalParams = new ModalParams();
        modalParams.Type = ModalType.Error;
        modalParams.Features = ModalFeature.Ok;
        modalParams.Title = TextBible.instance.GetText(@"profile_text", "RENAME_ERROR_TITLE");
        modalParams.Message = TextBible.instance.GetText(@"error_codes_text", result);

        int response;
        Core.instance.ShowModal(out response, modalParams);
      }
    }
      
    // -------------------------------------
    // VIEW 2 - TITLES 
    // -------------------------------------

    private void ClearTitlesView()
    {
      // Leaving the titles view forgets both selection references, so the next UpdateTitles
      // rebuilds them from profile.currentTitle.
      _selectedTitle = null;
      _activeTitle = null;
      HideTitleBubble();
    }

    private void UpdateTitles()
    {
      PlayerProfile profile = PlayerProfile.instance;
      
      System.Collections.Generic.Dictionary<string,Constants.TitleDef> knownTitles = Constants.KnownTitles;
      // remainingTitles collects the ids of held titles listed by the first loop; the second loop
      // adds every known definition whose key is absent as an unearned entry.
      var remainingTitles = new System.Collections.Generic.Dictionary<string, Constants.TitleDef>(knownTitles.Count);

      // elementCount is the next pooled child index, shared by both loops, so held titles always
      // come before unearned ones.
      int elementCount = 0;

      foreach(KeyValuePair<int, Constants.Title> element in profile.titles)
      {
        Constants.Title title = element.Value;
        Constants.CommodityQuality quality = title.quality;
        Constants.TitleVariety variety = title.variety;

        ProfileTitle ptitle = null;
        // Pool growth example: with three children and a fourth title, index 3 is not below
        // childCount, so a new prefab is instantiated and parented without keeping its world
        // position.
        if(elementCount >= this._titlesParent.childCount)
        {
          ptitle = Object.Instantiate(_titlePrefab);
          ptitle.transform.SetParent(_titlesParent, false);
        }
        else
        {
          ptitle = _titlesParent.GetChild(elementCount).GetComponent<ProfileTitle>();
          ptitle.gameObject.SetActive(true);
        }
        
        ++elementCount;

        ptitle.Initialise(title, variety, quality, OnClickTitle);
        // The entry matching profile.currentTitle becomes both active and selected, so the bubble
        // opens on the assigned title.
        if(profile.currentTitle == title)
        {
          _activeTitle = ptitle;
          _selectedTitle = ptitle;
          ptitle.SetSelected(true);
          ptitle.SetActive(true);
        }
        else
        {
          ptitle.SetSelected(false);
          ptitle.SetActive(false);
        }

        // Only titles with a def are recorded by id, so a held title without one does not suppress
        // a matching known definition in the second loop. Two held titles with the same id would
        // make Dictionary.Add throw.
        if(null != title.def)
        {
          remainingTitles.Add(title.id, title.def);
        }
      }

      foreach(KeyValuePair<string, Constants.TitleDef> element in knownTitles)
      {
        // Known definitions the player does not hold are listed as unearned entries after all held
        // ones.
        if(false == remainingTitles.ContainsKey(element.Key))
        {
          // This is a definition item
          Constants.TitleDef def = element.Value;
          Constants.CommodityQuality quality = def.quality;
          Constants.TitleVariety variety = def.variety;

          ProfileTitle title = null;
          if(elementCount >= this._titlesParent.childCount)
          {
            title = Object.Instantiate(_titlePrefab);
            title.transform.SetParent(_titlesParent, false);
          }
          else
          {
            title = _titlesParent.GetChild(elementCount).GetComponent<ProfileTitle>();
            title.gameObject.SetActive(true);
          }
          
          ++elementCount; 
          
          title.Initialise(def, variety, quality, OnClickTitle);
          title.SetSelected(false);
          title.SetActive(false);
        }
      }

      // Leftover pooled children from a longer earlier list are hidden, not destroyed.
      for(int i=elementCount; i<_titlesParent.childCount; ++i)
      {
        _titlesParent.GetChild(i).gameObject.SetActive(false);
      }

      UpdateTitleBubble();

      this._titlesScroll.verticalNormalizedPosition = 1.0f;

      assignTitleButton.gameObject.SetActive(true);
      // Assigning needs an earned selection. The label compares active and selected, so with both
      // null it reads UNASSIGN on a disabled button.
      assignTitleButton.interactable = ((null != _selectedTitle) && _selectedTitle.earned);
      assignTitleButtonText.text = ((_activeTitle == _selectedTitle) ? GetText("UNASSIGN") : GetText("ASSIGN"));
    }

    private void UpdateTitleBubble()
    {
      // Fills the bubble from the selected entry; with nothing selected, the bubble root is simply
      // deactivated.
      if(null != _selectedTitle)
      {
        Constants.Title title = _selectedTitle.title;

        _titleBubbleHeading.text = _selectedTitle.GetStyling();
        _titleBubbleContent.text = _selectedTitle.GetDescription();
        
        if((null != title) && _selectedTitle.earned)
        {
          // The award date is shown only for earned entries that carry a title, as year/month/day
          // without zero padding.
          int year = title.awarded.Year;
          int month = title.awarded.Month;
          int day = title.awarded.Day;
          _titleBubbleDate.text = string.Format("Awarded: {0}/{1}/{2}", year, month, day);
          _titleBubbleDate.gameObject.SetActive(true);
        }
        else
        {
          _titleBubbleDate.gameObject.SetActive(false);
        }
        
        // The show clip plays only when the bubble is fully transparent, so changing the selection
        // while it is visible swaps its text without replaying the animation.
        if(0f == _titleBubbleRoot.GetComponent<CanvasGroup>().alpha)
        {
          _titleBubbleRoot.SetActive(true);
          ShowTitleBubble();
        }
      }
      else
      {
        _titleBubbleRoot.SetActive(false);
      }
    }

    private void ShowTitleBubble()
    {
      // With a character present, the bubble waits until the character is visible: this asks it to
      // appear and sets the waiting flag, and Update calls back here once Visible is true. Without
      // a character, the clip plays at once.
      if(null != _mrThumb)
      {
        if(true == _mrThumb.Visible)
        {
          _titleBubbleAnimation.Play("title_bubble_show");
          _titleBubbleWaitingForThumb = false;
        }
        else
        {
          _mrThumb.Show(true);
          _titleBubbleWaitingForThumb = true;
        }
      }
      else
      {
        _titleBubbleAnimation.Play("title_bubble_show");
      }
    }

    private void HideTitleBubble()
    {
      // Cancel any pending show request
      _titleBubbleWaitingForThumb = false;
      
      // The hide clip is played only when the bubble root is active in the hierarchy.
      if(true == _titleBubbleRoot.activeInHierarchy)
      {
        _titleBubbleAnimation.Play("title_bubble_hide");
      }

      if(null != _mrThumb)
      {
        // The character is hidden along with the bubble, and any pending happy emote is dropped.
        _mrThumb.Show(false);
        _thumbEmoteTimer = 0f;
      }
    }

    private void OnClickTitle(ProfileTitle element)
    {
      // Clicking the already selected entry does nothing; otherwise the highlight moves and the
      // button and bubble are refreshed.
      if(element != _selectedTitle)
      {
        if(null != _selectedTitle)
        {
          _selectedTitle.SetSelected(false);
        }

        element.SetSelected(true);

        _selectedTitle = element;

        assignTitleButton.interactable = (true == element.earned);
        assignTitleButtonText.text = ((_activeTitle == _selectedTitle) ? GetText("UNASSIGN") : GetText("ASSIGN"));

        UpdateTitleBubble();
      }
    }

    public void OnClickActivateTitle()
    {
      // This acts as a toggle. With A active and selected, A is unmarked, SetTitle(0) is called
      // and no title is active. With A active and B selected, A is unmarked and B is assigned,
      // marked and greeted with the happy emote.
      if(null != _activeTitle)
      {
        _activeTitle.SetActive(false);

        if(_activeTitle == _selectedTitle)
        {
          PlayerProfile.instance.SetTitle(0);

          _activeTitle = null;

          assignTitleButton.interactable = true;
          assignTitleButtonText.text = GetText("ASSIGN");

          return;
        }
      }

      if(null != _selectedTitle)
      {
        Constants.Title title = _selectedTitle.title;
        PlayerProfile.instance.SetTitle(title);
        
        _activeTitle = _selectedTitle;
        _activeTitle.SetActive(true);
        
        assignTitleButton.interactable = true;
        assignTitleButtonText.text = GetText("UNASSIGN");

        BeHappy();
      }
    }
    
    // -------------------------------------
    // VIEW 1 - STATS 
    // -------------------------------------

    private void ComputeGadgetStats()
    {
      // Totals restart at zero on each call. Starting the maximum at int.MinValue lets even an
      // item used zero times become the favourite, and on ties the first item met in dictionary
      // order is kept.
      _sniperGadgetsUsed = 0;
      _thiefGadgetsUsed = 0;

      int maxThiefGadgetUsage = int.MinValue;
      int maxSniperGadgetUsage = int.MinValue;

      int used = 0;

      PlayerProfile profile = PlayerProfile.instance;

      Dictionary<int, InventoryItem> items = profile.inventory;

      foreach(KeyValuePair<int, InventoryItem> element in items)
      {
        InventoryItem item = element.Value;

        used = item.totalConsumed;

        // Items of any other product type count toward neither total.
        switch(item.commodity.productType)
        {
          case Constants.ProductType.SniperGadget:
          {
            _sniperGadgetsUsed += used;

            if(maxSniperGadgetUsage < used)
            {
              maxSniperGadgetUsage = used;
              _mostUsedSniperGadget = item.commodity;
            }
          }
          break;

          case Constants.ProductType.ThiefGadget:
          {
            _thiefGadgetsUsed += used;

            if(maxThiefGadgetUsage < used)
            {
              maxThiefGadgetUsage = used;
              _mostUsedThiefGadget = item.commodity;
            }
          }
          break;
        }
      }
    }

    private void ClearStatsView()
    {
      _generalStats.Clear();
      _thiefStats.Clear();
      _sniperStats.Clear();
    }

    private void UpdateStats()
    {
      // Compute the amount of gadgets used

      ComputeGadgetStats();

      // Update the statistics 
      
      PlayerProfile.Stats stats = PlayerProfile.instance.stats;

      // ComputeGadgetStats must run first because the thief and sniper blocks read its fields.
      // Rows are appended to the blocks, which relies on ClearStatsView having emptied them.
      UpdateGeneralStats(_generalStats, stats);
      UpdateThiefStats(_thiefStats, stats);
      UpdateSniperStats(_sniperStats, stats);

      _statsScroll.verticalNormalizedPosition = 1.0f;

      // The assign button belongs to the titles view, so it is hidden here.
      assignTitleButton.gameObject.SetActive(false);
      assignTitleButton.interactable = false;
    }

    private string CreatingTimeString(long secondsPlayed)
    {
      // TotalHours is truncated so hours are not capped at 24: 90061 seconds gives 25:01:01.
      System.TimeSpan t = System.TimeSpan.FromSeconds(secondsPlayed);

      return string.Format("{0:d2}:{1:d2}:{2:d2}", 
                      (int)t.TotalHours, 
                      (t.Minutes),
                      (t.Seconds));
    }

    private void UpdateGeneralStats(ProfileStatBlock block, PlayerProfile.Stats stats)
    {
      block.SetHeading(GetText(@"GENERAL_STATS"));

      PlayerProfile profile = PlayerProfile.instance;

      // Level is derived from the profile's xp, and health and stamina are derived from the level.
      int level = Constants.ComputePlayerLevel(profile.xp);
      int health = Constants.GetHealthForPlayerLevel(level);
      int stamina = Constants.GetStaminaForPlayerLevel(level);

      string healBoostText = string.Empty;

      DailyRewards.Boost boost;

      if(null != profile.DailyReward)
      {
        // With a valid health boost, the STAT_BOOST text is filled with the power as a percentage
        // and the boosted quantity, then placed in front of the base health value. Otherwise the
        // prefix is empty.
        boost = profile.DailyReward.FindValidBoost(DailyRewards.BoostType.Health);
        if(null != boost)
        {
          healBoostText = string.Format(GetText("STAT_BOOST"), boost.Power * 100, boost.GetBoostedQuantity(health));
        }
      }


      int rank = profile.RankIndex;

      block.AddRow(GetText(@"RANK"), string.Format("{0:n0}", Constants.TransformPlayerRank(rank)));
      block.AddRow(GetText(@"CUSTOMERS"), string.Format("{0:n0}", profile.customers));
      // customersMax is cast from long to int before it is converted to a display rank.
      block.AddRow(GetText(@"MAX_RANK"), string.Format("{0:n0}", Constants.ComputePlayerRankForDisplay((int)stats.GetStat("customersMax"))));
      block.AddRow(GetText(@"MAX_CUSTOMERS"), string.Format("{0:n0}", stats.GetStat("customersMax")));

      int curLvl = Constants.ComputePlayerLevel(profile.xp);

      float levelFraction = 1f;
      // At the last level the bar stays full. Otherwise the fraction is progress within the
      // current level: with this level at 100 xp, the next at 300 and profile xp at 150, it is 50
      // / 200 = 0.25.
      if(curLvl < Constants.PlayerLevels.Count - 1)
      {
        Constants.PlayerLevel nextLevel = Constants.PlayerLevels[curLvl + 1];
        Constants.PlayerLevel thisLevel = Constants.PlayerLevels[curLvl];
        long xp = nextLevel.xp - thisLevel.xp;
        levelFraction = (float)(profile.xp - thisLevel.xp)/(float)xp;
      }
      
      block.AddRowWithBar(GetText(@"LEVEL"), string.Format("{0:n0}", curLvl), levelFraction);
      block.AddRow(GetText(@"XP"), string.Format("{0:n0}", profile.xp));
      
      block.AddRow(GetText(@"HEALTH"), healBoostText + string.Format("{0:n0}", health));
      block.AddRow(GetText(@"STAMINA"), string.Format("{0:n0}", stamina));

      string time = CreatingTimeString(stats.GetStat("played"));
      block.AddRow(GetText(@"TIME_PLAYED"), time);
      
      block.AddRow(GetText(@"MASKS_OWNED"), string.Format("{0:n0}", profile.ownedMasks.Count));

      block.AddRow(GetText(@"PLAYER_ID"), profile.publicID);

      long lifetimeGold = stats.GetStat("goldLifetime");
      long boughtGold = stats.GetStat("goldBought");
      long spentGold = stats.GetStat("goldSpent");
      // Example: lifetime 1000, bought 300 and spent 200 give a balance of 800 and paid gold of
      // 200, so the bought row shows 100 and the free row 600.
      long goldCollected = lifetimeGold - spentGold;

      // Paid gold is the smaller of spent and bought. Mathf.Min works on floats, so both longs are
      // converted, and the subtractions below happen in float before the int casts.
      float paidAmount = Mathf.Min(spentGold, boughtGold);

      block.AddRow(GetText(@"GOLD_BALANCE"), Constants.FormatCurrency((int)goldCollected) );
      block.AddRow(GetText(@"BOUGHT_GOLD"), Constants.FormatCurrency((int)(stats.GetStat("goldBought") - paidAmount)) );
      block.AddRow(GetText(@"FREE_GOLD"), Constants.FormatCurrency((int)(goldCollected-paidAmount)) );
    }

    private void UpdateThiefStats(ProfileStatBlock block, PlayerProfile.Stats stats)
    {
      block.SetHeading(GetText(@"THIEF_PERFORMANCE"));

      PlayerProfile profile = PlayerProfile.instance;
      string time = CreatingTimeString(stats.GetStat("playedThief"));
      block.AddRow(GetText(@"TIME_PLAYED"), time );
      block.AddRow(GetText(@"BAGS_OWNED"), string.Format("{0:n0}", profile.ownedBags.Count));
      block.AddRow(GetText(@"GADGETS_USED"), string.Format("{0:n0}", _thiefGadgetsUsed));

      // The favourite row is added only once a gadget of this type has been seen, so the number of
      // rows varies.
      if(null != _mostUsedThiefGadget)
      {
        block.AddRow(GetText(@"FAVOURITE_GADGET"), _mostUsedThiefGadget.humanReadableID);
      }
      
      block.AddRow(GetText(@"ROUNDS_PLAYED"), string.Format("{0:n0}", stats.GetStat("thiefRounds")));
      block.AddRow(GetText(@"ESCAPED"), string.Format("{0:n0}", stats.GetStat("thiefEscapes")));
      block.AddRow(GetText(@"BEST_HEIST"), Constants.FormatCurrency((int)stats.GetStat("maxCashPerHeist")) );
    }

    private void UpdateSniperStats(ProfileStatBlock block, PlayerProfile.Stats stats)
    {
      block.SetHeading(GetText(@"SNIPER_PERFORMANCE"));

      PlayerProfile profile = PlayerProfile.instance;

      string time = CreatingTimeString(stats.GetStat("playedSniper"));
      
      block.AddRow(GetText(@"ROUNDS_PLAYED"), string.Format("{0:n0}", stats.GetStat("sniperRounds")));
      block.AddRow(GetText(@"TIME_PLAYED"), time );
      block.AddRow(GetText(@"RIFLES_OWNED"), string.Format("{0:n0}", profile.ownedRifles.Count));
      block.AddRow(GetText(@"GADGETS_USED"), string.Format("{0:n0}", _sniperGadgetsUsed));

      if(null != _mostUsedSniperGadget)
      {
        block.AddRow(GetText(@"FAVOURITE_GADGET"), _mostUsedSniperGadget.humanReadableID); 
      }

      block.AddRow(GetText(@"THIEVES_CONTAINED"), string.Format("{0:n0}", stats.GetStat("thievesContained")));
    }

    // -------------------------------------
    // ANIMATION
    // -------------------------------------

    private void Show()
    {
      // Besides starting the show animation, this resets the character and reopens the bubble when
      // the titles view is current.
      _animator.SetBool(_animIdShow, true);

      if(null != _mrThumb)
      {
        _mrThumb.Reset();
      }

      if(_currentView == _titlesRoot)
      {
        ShowTitleBubble();
      }
    }

    private void Hide()
    {
      _animator.SetBool(_animIdShow, false);
    }
    
    // -------------------------------------
    // IMPLEMENTATION 
    // -------------------------------------

    protected override void PerformInvoke()
    {
      // Animator speed follows the inherited state when one is set. The remembered view is
      // reopened, with stats on first use, and speech events are registered before Show, which may
      // open the title bubble.
      if(state != null)
      {
        _animator.speed = state._mecanimSpeed;
      }

      if(_currentView == null)
      {
        ShowView(_statsRoot);
      }
      else
      {
        ShowView(_currentView);
      }
      
      // A happy emote pending from an earlier session is discarded.
      _thumbEmoteTimer = 0f;

      RegisterSpeechBubbles();
      Show();

      if(vaultThief != null)
      {
        vaultThief.PoseForProfile();
      }
    }

    protected override void PerformDismiss()
    {
      if(state != null)
      {
        _animator.speed = state._mecanimSpeed;
      }

      // Balances RegisterSpeechBubbles from PerformInvoke.
      DeregisterSpeechBubbles();

      if(null != _mrThumb)
      {
        if(true == _mrThumb.Visible)
        {
          _mrThumb.Show(false);
          _thumbEmoteTimer = 0f;
        }
      }
      
      Hide();

      if(vaultThief != null)
      {
        vaultThief.ReturnToIdle();
      }

      // An open keyboard is closed and forgotten, so its text is never applied after the screen
      // leaves.
      if(null != _keyboard)
      {
        _keyboard.active = false;
        _keyboard = null;
      }     
      
      _renameDialogue.SetBool(_animIdShow, false);
    }

    protected override void ResetDismissedComponents()
    {
      OnDismissed();
    }

    public void OnHidden()
    {
      // Clears and deactivates the current view, which must be set, so the next ShowView of the
      // same root rebuilds it. It then resets the assign button's animator and runs the dismissed
      // reset.
      ClearView(_currentView);
      _currentView.SetActive(false);
      
      assignTitleButton.gameObject.GetComponent<Animator>().SetTrigger("Reset");

      ResetDismissedComponents();
    }

    public void OnShown()
    {
      OnInvoked();
    }

    public void OnSelectStatsFilter(bool on)
    {
      // Only the toggle turning on switches views, so the off event from the other toggle is
      // ignored.
      if(on)
      {
        ShowView(_statsRoot);
      }
    }

    public void OnSelectTitlesFilter(bool on)
    {
      if(on)
      {
        ShowView(_titlesRoot);
      }
    }
 }

  /// <summary>
  /// Fills a container with label/value rows and reuses its children as a pool. Rows are taken in
  /// order from rowCount, and new ones are cloned from _templateRow only when the pool runs out.
  /// </summary>
  public class ProfileStatBlock 
    : MonoBehaviour
  {
    // ---------------------------------
    // DATA
    // ---------------------------------

    public Text _heading;
    public GameObject fields;
    public ProfileStatRow   _templateRow;

    private int rowCount = 0;
    
    // ---------------------------------
    // IMPLEMENTATION 
    // ---------------------------------
    
    public void SetHeading(string heading)
    {
      _heading.text = heading;
    }

    public void AddRow(string description, string rating)
    {
      ProfileStatRow row = InstantiateRow();
      row.Set(description, rating);
    }

    public void AddRowWithBar(string description, string rating, float progress)
    {
      ProfileStatRow row = InstantiateRow();
      row.Set(description, rating, progress);
    }

    public void Clear()
    {
      // Resets the pool cursor and hides every child so the next AddRow calls reuse them from
      // index 0. Without Clear, a refill would append after the old rows.
      rowCount = 0;

      for(int i=0; i<fields.transform.childCount; ++i)
      {
        fields.transform.GetChild(i).gameObject.SetActive(false);
      }
    }

    private ProfileStatRow InstantiateRow()
    {
      ProfileStatRow row;
      // Example: with five children and rowCount at 5, a sixth row is cloned, parented locally and
      // a warning logged; it then stays in the pool for later fills.
      if(rowCount >= fields.transform.childCount)
      {
        row = Object.Instantiate(_templateRow);
        row.transform.SetParent(fields.transform, false);

        Debug.LogWarning("INSTANTIATED PROFILE STAT ROW!");
      }
      else
      {
        row = fields.transform.GetChild(rowCount).GetComponent<ProfileStatRow>();
        row.gameObject.SetActive(true);
      }

      rowCount++;

      return row;
    }
  }

  /// <summary>
  /// One stat line; the two Set overloads differ only in whether the optional bar is shown and
  /// filled.
  /// </summary>
  public class ProfileStatRow 
    : MonoBehaviour
  {
    public Text             _description;
    public Text             _rating;
    public ProgressBar      _bar;

    public void Set(string description, string rating)
    {
      _description.text = description;
      _rating.text = rating;

      // _bar may be unassigned, and both overloads allow for that.
      if(null != _bar)
      {
        _bar.gameObject.SetActive(false);
      }
    }

    public void Set(string description, string rating, float progress)
    {
      _description.text = description;
      _rating.text = rating;

      if(null != _bar)
      {
        _bar.gameObject.SetActive(true);
        _bar.SetProgress(progress);
      }
    }
  }

  /// <summary>
  /// One entry in the titles list, built either from a held title (earned) or from a bare
  /// definition (unearned). Clicks are forwarded to the callback given to Initialise.
  /// </summary>
  public class ProfileTitle
    : MonoBehaviour
  {
    // ---------------------------------
    // DATA
    // ---------------------------------

    public Image            _background;
    public Text             _styling;   
    public Image            _variety;
    public Image            _active;

    public GameObject       _selected;

    public Sprite           _titleActive;
    public Sprite           _titleInactive;
    public Sprite           _backgroundEarned;
    public Sprite           _backgroundUnearned;

    private ClickableDuration _clickable;
    private System.Action<ProfileTitle> _onClick;

    public Constants.Title title { get; private set; }
    public Constants.TitleDef def { get; private set; }
    public bool earned { get; private set; }
    
    // ---------------------------------
    // UNITY CALLBACKS
    // ---------------------------------

    protected void Awake()
    {
      // Requires a ClickableDuration on the same object; its click, whatever the duration, is
      // forwarded to _onClick.
      _clickable = GetComponent<ClickableDuration>();
      _clickable.OnClick = OnClick;
    }

    // ---------------------------------
    // IMPLEMENTATION
    // ---------------------------------

    private string FormTitleVarietyIconName(Constants.TitleVariety variety, Constants.CommodityQuality quality)
    {
      // Builds a sprite name from variety and quality: ThiefChallenge with Silver gives
      // title_variety_thief_silver. Unlisted varieties map to generic, and any quality other than
      // bronze or silver maps to gold.
      string varietyName;
      switch(variety)
      {
      case Constants.TitleVariety.ThiefChallenge:
        { varietyName = "thief"; }
        break;
      case Constants.TitleVariety.SniperChallenge:
        { varietyName = "sniper"; }
        break;
      case Constants.TitleVariety.MetaChallenge:
        { varietyName = "meta"; }
        break;
      case Constants.TitleVariety.Community:
        { varietyName = "community"; }
        break;
      default:
        { varietyName = "generic"; }
        break;
      }

      string qualityName;
      switch(quality)
      {
      case Constants.CommodityQuality.Bronze:
        { qualityName = "bronze"; }
        break;
      case Constants.CommodityQuality.Silver:
        { qualityName = "silver"; }
        break;
      default:
        { qualityName = "gold"; }
        break;
      }

      return string.Format("title_variety_{0}_{1}", varietyName, qualityName);
    }

    public void Initialise(Constants.Title title, Constants.TitleVariety variety, Constants.CommodityQuality quality, System.Action<ProfileTitle> onClick)
    {
      this.title = title;
      def = title.def;
      // Held titles are always earned here, so the variety icon is shown and the earned background
      // used.
      earned = true;
      _onClick = onClick;

      _styling.text = GetStyling();

      _variety.gameObject.SetActive(earned);
      _background.sprite = earned ? _backgroundEarned : _backgroundUnearned;
      
      // The icon is requested by name, and the callback passed to LoadSprite assigns whatever
      // sprite it receives.
      Core.instance.LoadSprite(this.FormTitleVarietyIconName(variety, quality), (sName, sprite) => { _variety.sprite = sprite; });
    }

    public string GetStyling()
    {
      // Definition text, looked up by productID in the stylings table, takes precedence; the
      // title's own style is used only when there is no definition.
      string content = ( title == null ? string.Empty : title.style );
      
      if(null != def)
      {
        content = TextBible.instance.GetText(@"titles_stylings_text", def.productID);
      }
      
      return content;
    }

    public string GetDescription()
    {
      string content = (title == null ? string.Empty : title.description);
      
      if(null != def)
      {
        content = TextBible.instance.GetText(@"titles_descriptions_text", def.productID);
      }

      return content;
    }
    
    public void Initialise(Constants.TitleDef def, Constants.TitleVariety variety, Constants.CommodityQuality quality, System.Action<ProfileTitle> onClick)
    {
      this.def = def;
      this.earned = false;
      _onClick = onClick;
      
      _styling.text = GetStyling();
      
      _variety.gameObject.SetActive(earned);
      // Unearned entries hide the variety icon and always use the unearned background, but the
      // icon sprite is still requested.
      _background.sprite = _backgroundUnearned;

      Core.instance.LoadSprite(this.FormTitleVarietyIconName(variety, quality), (sName, sprite) => { _variety.sprite = sprite; });
    }

    public void SetActive(bool active)
    {
      // Swaps the marker sprite only and leaves the GameObject's own active state untouched.
      _active.sprite = active ? _titleActive : _titleInactive;
    }

    public void SetSelected(bool selected)
    {
      _selected.SetActive(selected);
    }

    private void OnClick(float duration)
    {
      if(null != _onClick)
      {
        _onClick(this);
      }
    }
  }

  public class ProgressBar
    : MonoBehaviour
  {
    public Image      _imageLeft; // progress of 1
    public Image      _imageRight;// progress of 0
    
    public void SetProgress(float fraction)
    {
      // The two images fill complementary amounts: 0.3 gives 0.3 left and 0.7 right, while 1.5 is
      // clamped to a full left and an empty right.
      fraction = Mathf.Clamp01(fraction);
      _imageLeft.fillAmount = fraction;
      _imageRight.fillAmount = Mathf.Clamp01(1-fraction);
    }
  }
}
