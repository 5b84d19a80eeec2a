/*
 * Shows a leaderboard screen backed by pooled rows under content. Each *Selected handler sets a
 * table name, a stat label and a number format, then OnPlayerProfileUpdated hides the list and
 * asks the player profile for that table in the current view. OnResultsRetrieved turns the reply
 * into user or clan dictionaries, fills the pooled LeaderboardEntry children in order, hides
 * unused ones and re-enables the buttons. Update then eases the scroll toward the player's own row
 * or back to the top, while a coroutine counts down the ranking blacklist once a second.
 */
using System.Collections;
using System.Collections.Generic;
using Brameren;
using UnityEngine;
using UnityEngine.UI;

namespace DALBEVEL
{
  public class DevLeaderboards : UiScreen
  {
    public Transform content;
    public ScrollRect contentScroll;
    public Button top50Button;
    public Button showMeButton;
    public Toggle topToggle;
    public Toggle topSnipers;
    public Toggle topThieves;
    public Toggle topClans;
    public Toggle topElite;
    public TextBibleLookup guildTagText;
    public Text statToShow;
    public CanvasGroup topTabsCanvasGroup;
    public GameObject noResultsFound;
    public GameObject fetchingData;
    public GameObject seasonOver;
    public GameObject showMeLock;
    public Text showMeText;
    public GameObject blackListContainer;
    public Text uiBlacklist;
    /// <summary>
    /// True while the countdown coroutine runs, so SetupBlacklistDisplay starts it at most once at
    /// a time.
    /// </summary>
    private bool blacklistDisplayed;
    /// <summary>
    /// One wait object is reused on every tick of the countdown loop.
    /// </summary>
    private WaitForSeconds blacklistTick = new WaitForSeconds(1);
    private LeaderboardEntry.NumberType nType;
    private PlayerProfile.RankingView rankingView;
    /// <summary>
    /// Row of the local player from the last non-clan result; while it is set, Update scrolls
    /// toward it and clears it on arrival.
    /// </summary>
    private GameObject myEntry;
    /// <summary>
    /// Table name sent with each request; "seasonElite" and "EFFORT" also change the button state
    /// in SetButtonsActive.
    /// </summary>
    private string currentSelectedTable = string.Empty; 
    private bool resetScroll;
    private Animator _animator;

    /// <summary>
    /// The blacklist container starts hidden; SetupBlacklistDisplay shows it only while an expiry
    /// lies in the future.
    /// </summary>
    protected void Awake()
    {
      base.Awake();
      _animator = GetComponent<Animator>();
      blackListContainer.SetActive(false);
    }

    private static string GetText(string text) { return TextBible.instance.GetText("leaderboards_text", text); }

    /// <summary>
    /// The active flag only affects the tab group. Show-me is enabled in the Top view, but on
    /// seasonElite only when DisplayRank is 1, and the lock icon shows the reverse. For example,
    /// DisplayRank 3 on seasonElite shows the lock and disables show-me. Top-50 is enabled only in
    /// the FocusUser view.
    /// </summary>
    private void SetButtonsActive(bool active)
    {
      showMeLock.SetActive(PlayerProfile.instance.DisplayRank != 1 && currentSelectedTable == "seasonElite");
      showMeButton.interactable = rankingView == PlayerProfile.RankingView.Top && 
                                  (PlayerProfile.instance.DisplayRank == 1 || currentSelectedTable != "seasonElite");
      showMeText.text = currentSelectedTable == "EFFORT" ? GetText("find_cartel") : GetText("find_me");
      top50Button.interactable = rankingView == PlayerProfile.RankingView.FocusUser;
      topTabsCanvasGroup.interactable = active;
    }
    /// <summary>
    /// A false flag returns at once, so a deselected tab does not fetch. A selected one clears
    /// myEntry and sets resetScroll so the new table starts at the top.
    /// </summary>
    private void ShowLeaderboard(bool isVisible, string table, string statName)
    {
      if (!isVisible) { return; }
      myEntry = null;
      resetScroll = true;
      currentSelectedTable = table;
      statToShow.text = statName;
      OnPlayerProfileUpdated(PlayerProfile.instance);
    }

    /// <summary>
    /// rankingView is left unchanged here, so this tab keeps whichever view was last chosen.
    /// </summary>
    public void SeasonEliteSelected(bool isVisible)
    {
      ShowLeaderboard(isVisible, "seasonElite", GetText("seasonElite"));
      guildTagText.key = "guild";
      guildTagText.UpdateText();
      nType = LeaderboardEntry.NumberType.Customers;
    }
    public void GuildsSelected(bool isVisible)
    {
      rankingView = PlayerProfile.RankingView.Top;
      // The stat label comes from the store text keyed by the player's current global clan effort.
      var effortText = TextBible.instance.GetText("store_text", PlayerProfile.instance.currentClanEffortGlobal); 
      ShowLeaderboard(isVisible, "EFFORT", effortText);
      guildTagText.key = "tag";
      guildTagText.UpdateText();
      nType = LeaderboardEntry.NumberType.Generic;
    }
    public void TopSniperSelected(bool isVisible)
    {
      rankingView = PlayerProfile.RankingView.Top;
      ShowLeaderboard(isVisible, "ThievesContained", GetText("thievesContained"));
      guildTagText.key = "guild";
      guildTagText.UpdateText();
      nType = LeaderboardEntry.NumberType.Thieves;
    }

    public void TopThiefSelected(bool isVisible)
    {
      rankingView = PlayerProfile.RankingView.Top;
      ShowLeaderboard(isVisible, "CashCareerStolen", GetText("cashStolen"));
      guildTagText.key = "guild";
      guildTagText.UpdateText();
      nType = LeaderboardEntry.NumberType.Cash;
    }

    /// <summary>
    /// Switches to the view focused on the player and re-requests the same table.
    /// </summary>
    public void OnShowMe()
    {
      rankingView = PlayerProfile.RankingView.FocusUser;
      OnPlayerProfileUpdated(PlayerProfile.instance);
    }

    public void OnShowTop50()
    {
      rankingView = PlayerProfile.RankingView.Top;
      OnPlayerProfileUpdated(PlayerProfile.instance);
    }

    public override void OnPlayerProfileUpdated(PlayerProfile pp)
    {
      // The list stays hidden and the buttons disabled until OnResultsRetrieved runs; the pooled
      // row count is passed as the request size.
      content.gameObject.SetActive(false);
      fetchingData.SetActive(true);
      noResultsFound.SetActive(false);
      SetButtonsActive(false);
      pp.RetrieveRankingTable(currentSelectedTable, rankingView, content.childCount, OnResultsRetrieved);
      SetupBlacklistDisplay(pp);
    }

    private void OnResultsRetrieved(string error, Dictionary<string, ParseNode> response)
    {
      fetchingData.SetActive(false);
      // On error the list is left hidden, but the buttons are still re-enabled after this block.
      if (!string.IsNullOrEmpty(error))
      {
        UnityEngine.Debug.LogError(error);
      }
      else
      {
        int offset = 0;
        ParseNode value;
        if (response.TryGetValue("offset", out value))
        {
          // Numbers arrive as boxed longs, so they are unboxed to long before narrowing to int.
          offset = (int)(long)value.value;
        }
        bool isClans = false;  
        if (response.TryGetValue("isClan", out value))
        {
          isClans = ((long)value.value != 0);
        }
        // build our user dict 
        var userDict = new Dictionary<int, PlayerPublicProfile>();
        var clanDict = new Dictionary<string, ClanPublicProfile>();
        // Each object is parsed as a clan or a user. Clans without an ID and users without a
        // nickname are dropped, and a repeated key replaces the earlier profile.
        if (response.TryGetValue("users", out value) && value.token == ParseToken.Bracket)
        {
          var userList = value.value as List<ParseNode>;
          int len = userList.Count;
          for (int i = 0; i < len; ++i)
          {
            var item = userList[i];
            if (item.token == ParseToken.Brace)
            {
              if (isClans)
              {
                var clan = FriendUtil.ParseClan(item);
                if (!string.IsNullOrEmpty(clan.ClanID))
                {
                  clanDict[clan.ClanID] = clan;
                }
              }
              else
              {
                var user = FriendUtil.ParseUser(item);
                if (!string.IsNullOrEmpty(user.Nickname))
                {
                  userDict[user.PlayerID] = user; 
                }
              }
            }
          }
        }
        int entryCount = 0;
        content.gameObject.SetActive(true);
        if (response.TryGetValue("rankings", out value))
        {
          if (value.token == ParseToken.Bracket)
          {
            var arr = value.value as IList<ParseNode>;
            int count = arr.Count;
            // skip counts items that are not objects or that overflow the pool, so each object
            // takes the next free child. For example, with [obj, number, obj] the second object
            // lands in child 1.
            int skip = 0;
            bool entriesAreVisible = false;
            for (int i = 0; i < count; ++i)
            {
              int index = i - skip;
              var item = arr[i];
              if (item.token == ParseToken.Brace && index < content.childCount)
              {
                var entry = content.GetChild(index).gameObject.GetComponent<LeaderboardEntry>();
                entry.gameObject.SetActive(true);

                // Ranks are 1-based after the offset: with offset 50 the first row shows 51.
                int position = offset + 1 + index; 
                if (isClans)
                {
                  CreateClanEntry(entry, position, item, clanDict);
                }
                else
                {
                  if (CreateEntry(entry, position, item, userDict))
                  {
                    myEntry = entry.gameObject;
                  }
                }
                // A row can be hidden when its profile is missing, so noResultsFound appears only
                // if no filled row stayed active.
                entriesAreVisible |= entry.gameObject.activeSelf;
                // Hidden rows still count, so the loop below never reactivates them.
                entryCount++;
              }
              else
              {
                ++skip;
              }
            }
            noResultsFound.SetActive(!entriesAreVisible);
          }
          else
          {
            UnityEngine.Debug.Log("Unexpected token: " + value.token);
          }
          // The view scrolls to the top unless the player's row was found.
          resetScroll = myEntry == null;
        }
        // Pooled rows beyond this result are hidden.
        for (int i = entryCount; i < content.childCount; ++i)
        {
          content.GetChild(i).gameObject.SetActive(false);
        }
      }
      SetButtonsActive(true);
    }

    /// <summary>
    /// A ranking object is a flat list in which each key token is followed by its value, so j steps
    /// by two over pairs and by one over anything else. Unknown keys are skipped. The row is hidden
    /// when the id is empty, "undefined" or not in the clan dictionary. It always returns false, so
    /// a clan row never becomes myEntry; the player's own clan is marked through Init instead.
    /// </summary>
    private bool CreateClanEntry(LeaderboardEntry entry, int position, ParseNode ranking, Dictionary<string, ClanPublicProfile> clans)
    {
      string clanID = string.Empty;
      int score = 0;
      var data = ranking.value as IList<ParseNode>;
      int entryCount = data.Count;
      for (int j = 0; j < entryCount; )
      {
        var entryItem = data[j];
        if (entryItem.token == ParseToken.Let)
        {
          var attribute = entryItem.value as string;
          switch (attribute)
          {
            case "id":
              {
                var idItem = data[j + 1];
                clanID = idItem.value as string;
              }
              break;
            case "score":
              {
                score = (int)(long)data[j + 1].value;
              }
              break;
          }
          j += 2;
        }
        else
        {
          ++j;
        }
      }
      ClanPublicProfile clan;
      if (!string.IsNullOrEmpty(clanID) && clanID != "undefined" && clans.TryGetValue(clanID, out clan))
      {
        var player = PlayerProfile.instance;
        bool isPlayer = (player.inClan && player.clanID == clanID);
        entry.Init(position, string.Empty, score, nType, clan, isPlayer);
      }
      else
      {
        entry.gameObject.SetActive(false);
      }
      return false;
    }
    
    /// <summary>
    /// Walks the same key and value pairs as CreateClanEntry. The id string must parse as an int
    /// found in the user dictionary for the row to be shown. The result is whether the raw id
    /// equals the player's public ID, whether or not the row was hidden.
    /// </summary>
    private bool CreateEntry(LeaderboardEntry entry, int position, ParseNode ranking, Dictionary<int, PlayerPublicProfile> users)
    {
      string kimid = string.Empty;       
      int score = 0;                    
      var data = ranking.value as IList<ParseNode>;
      int entryCount = data.Count;
      for (int j = 0; j < entryCount; )
      {
        var entryItem = data[j];
        if (entryItem.token == ParseToken.Let)
        {
          var attribute = entryItem.value as string;
          switch (attribute)
          {
            case "id":
              {
                var idItem = data[j + 1];
                kimid = idItem.value as string;
              }
              break;
            case "score":
              {
                score = (int)(long)data[j + 1].value;
              }
              break;
          }
          j += 2;
        }
        else
        {
          ++j;
        }
      }

      bool isPlayer = kimid == PlayerProfile.instance.publicID;
      PlayerPublicProfile user;
      int playerID;
      // Rows whose id is empty or not numeric, for example when a row has no "id" key, are
      // hidden.
      if (!int.TryParse(kimid, out playerID) || !users.TryGetValue(playerID, out user))
      {
        entry.gameObject.SetActive(false);
      }
      else
      {
        entry.Init(position, score, nType, user, isPlayer);
      }
      return isPlayer;
    }

    /// <summary>
    /// Runs on each fetch: an expiry that has passed hides the container, and a future one starts
    /// the countdown unless it is already running.
    /// </summary>
    private void SetupBlacklistDisplay(PlayerProfile pp)
    {
      var expire = pp.rankingBlacklistExpiry;
      var now = System.DateTime.UtcNow;
      if (expire <= now)
      {
        blackListContainer.SetActive(false);
      }
      else if (!blacklistDisplayed)
      {
        StartCoroutine(UpdateBlacklistDisplay(pp));
      }
    }

    /// <summary>
    /// The format follows the remaining time: 1 day 3 hours uses the days, hours and minutes text,
    /// 2 hours 5 minutes uses hours and minutes, and 4 minutes 30 seconds uses minutes and seconds.
    /// Expiry is checked again after each one-second wait, then the container is hidden and the
    /// flag is left false so a later fetch can restart the countdown.
    /// </summary>
    private IEnumerator UpdateBlacklistDisplay(PlayerProfile pp)
    {
      blacklistDisplayed = true;
      blackListContainer.SetActive(true);
      while (blacklistDisplayed)
      {
        var span = pp.rankingBlacklistExpiry - System.DateTime.UtcNow;
        string fmt, label;
        if (0 < span.Days)
        {
          fmt = GetText("blacklist_fmt_gt_one_day");
          label = string.Format(fmt, span.Days, span.Hours, span.Minutes);
        }
        else if (0 < span.Hours)
        {
          fmt = GetText("blacklist_fmt_gt_one_hour");
          label = string.Format(fmt, span.Hours, span.Minutes);
        }
        else
        {
          fmt = GetText("blacklist_fmt");
          label = string.Format(fmt, span.Minutes, span.Seconds);
        }
        uiBlacklist.text = label;
        yield return blacklistTick;
        blacklistDisplayed = pp.rankingBlacklistExpiry > System.DateTime.UtcNow;
      }
      blackListContainer.SetActive(false);
    }

    protected override void PerformInvoke()
    {
      // Animator speed is taken from state only when one is set.
      if (state != null)
      {
        _animator.speed = state._mecanimSpeed;
      }
      _animator.SetBool(_animIdShow, true);
      // Content stays hidden until a fetch completes.
      content.gameObject.SetActive(false);
      var season = Constants.GetCurrentSeason();
      // Season-over is shown when the player meets the minimum rank level and there is no current
      // season or it is inactive.
      seasonOver.SetActive(PlayerProfile.instance.Level >= Constants.GameGlobals.rankSeasonMinLevel && (season == null || !season.isActive));

      var director = Director.instance;
      if (null != director)
      {
        director.onNoteable += OnNoteableEvent;
      }
    }

    /// <summary>
    /// Removes the Director handler added in PerformInvoke, so a dismissed screen no longer
    /// switches tabs.
    /// </summary>
    protected override void PerformDismiss()
    {
      _animator.speed = state._mecanimSpeed;
      _animator.SetBool(_animIdShow, false);

      var director = Director.instance;
      if (null != director)
      {
        director.onNoteable -= OnNoteableEvent;
      }
    }

    /// <summary>
    /// On CompleteAction, the second part of the current action turns a tab on: "elite" picks
    /// elite, "cartel" picks clans, and any other value picks snipers.
    /// </summary>
    private void OnNoteableEvent(Noteable e)
    {
      switch (e)
      {
        case Noteable.CompleteAction:
          {
            var parts = eventListener.currentActionParts;
            if (parts.Length > 1)
            {
              var nextAction = parts[1];
              switch (nextAction)
              {
                case "elite": topElite.isOn = true; break;
                case "cartel": topClans.isOn = true; break;
                default: topSnipers.isOn = true; break;
              }
            }
          }
          break;
      }
    }

    /// <summary>
    /// Both buttons' animators are reset before the base dismissal runs.
    /// </summary>
    protected override void ResetDismissedComponents()
    {
      showMeButton.gameObject.GetComponent<Animator>().SetTrigger("Reset");
      top50Button.gameObject.GetComponent<Animator>().SetTrigger("Reset");
      OnDismissed();
    }

    // called by animation
    public void OnHidden()
    {
      ResetDismissedComponents();
    }

    // called by animation
    public void OnShown()
    {
      OnInvoked();
    }

    /// <summary>
    /// y is the row's anchored position, negative further down. dy is the scrollable range and dt
    /// is the offset that would centre the row, so f maps it to a normalized position where 1 is
    /// the top. For example, content 2000, viewport 500 and y -1000 give dy 1500, dt 750 and f 0.5.
    /// Each frame eases 10·deltaTime of the way there and stops within 0.001, or at once when the
    /// content is shorter than the viewport.
    /// </summary>
    private void Update()
    {
      if (myEntry != null)
      {
        var ft = myEntry.GetComponent<RectTransform>();
        float y = ft.anchoredPosition.y;
        var rt = content.GetComponent<RectTransform>();
        float ch = rt.rect.height;
        float gh = contentScroll.GetComponent<RectTransform>().rect.height;
        float dy = ch - gh;
        float dt = -y - gh / 2;
        float f = 1f - Mathf.Clamp01(dt / dy);
        contentScroll.verticalNormalizedPosition = Mathf.Lerp(contentScroll.verticalNormalizedPosition, f, 
          10 * Time.deltaTime);
        if (dy < 0 || Mathf.Abs(f - contentScroll.verticalNormalizedPosition) <= 0.001f)
        {
          myEntry = null;
        }
      }
      else if (resetScroll)
      {
        // Eases back to the top the same way until within 0.001.
        contentScroll.verticalNormalizedPosition = Mathf.Lerp(contentScroll.verticalNormalizedPosition, 1, 
          10 * Time.deltaTime);
        if (Mathf.Abs(1 - contentScroll.verticalNormalizedPosition) <= 0.001f)
        {
          resetScroll = false;
        }
      }
    }
  }
}
