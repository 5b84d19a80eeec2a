/*
 * Runs a developer screen that grants currency, XP, customers and gear, toggles player-profile
 * flags, picks maps, skips or completes challenges and shows stored keychain values. Start builds
 * the map and mask lists once, and UpdateUI copies profile state into the controls while _updating
 * is set, so the toggle handlers do not write it back. Each grant hides its button until the
 * profile callback returns, whether it reports an error or not. A challenge skip chains
 * GetActiveChallenge, SkipChallenge, ClaimItems and EndSkip, carrying the challenge in
 * _skipChallenge. Sub-panels replace _menuTransform while open, and Hide restores the menu.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace DALBEVEL
{
	public class DevOptions : UiScreen
	{
		/// <summary>
		/// Used both as the amount OnGrantCash requests and in its button label, so the label
		/// always matches the grant.
		/// </summary>
		private const int dCash = 500000;
		private const int dGold = 50000;

		public RectTransform _menuTransform;
		public RectTransform _maskCheatTransform;
		public RectTransform _languageTransform;
		public RectTransform _matchSettingsTransform;
		public RectTransform _keychainTransform;
		public Text _playerId;
		public Text _mmMode;
		public Text _userLang;
		public Text _cycleMapText;
		public GameObject _debugRoot;
		public GameObject _levelSelectionRoot;
		public GameObject _randomLevelSelection;
		public GameObject _randomSelectableLevelTemplate;
		public GameObject _specificLevelSelection;
		public GameObject _specificSelectableLevelTemplate;
		public Toggle _useSniperBotToggle;
		public Toggle _showBotDefsToggle;
		public Toggle _testBible;
		public Toggle _noTimeLimit;
		public Toggle _useCustomMap;
		public Toggle _hideFPS;
		public Toggle _forceDailyRewardUI;
		public GameObject _grantCashButton;
		public Text _grantCashLabel;
		public GameObject _grantGoldButton;
		public Text _grantGoldLabel;
		public GameObject _grantXPButton;
		public Text _grantXPLabel;
		public GameObject _grantCustomersButton;
		public Text _grantCustomersLabel;
		public GameObject _grantMasksButton;
		public GameObject _grantBagsButton;
		public GameObject _grantRiflesButton;
		public GameObject _grantModsButton;
		public GameObject _testEorButton;
		public GameObject _resetUserButton;
		public GameObject _skipChallengeButton;
		public GameObject _completeChallengeButton;
		public RectTransform _maskCollectionContainer;

        /// <summary>
        /// Static, so it is shared by every instance. When it is negative, InitialiseAvailableMaps
        /// picks the map whose scene is currently loaded.
        /// </summary>
        private static int _lastMapIndex = -1;
		/// <summary>
		/// Index into Constants.Maps. It stays 0 on a fresh instance when no map's SceneFile
		/// matches the loaded level.
		/// </summary>
		private int _mapIndex;
		/// <summary>
		/// Set at the end of Start. Unity calls OnEnable before Start on first activation, so this
		/// lets OnEnable refresh only on later activations.
		/// </summary>
		private bool _started;
		/// <summary>
		/// True while UpdateUI assigns Toggle.isOn. Changing isOn fires onValueChanged, and every
		/// OnChange handler checks this flag so the refresh is not sent back to the profile.
		/// </summary>
		private bool _updating;
		private Animator _animator;
		/// <summary>
		/// Holds the challenge being skipped or completed between the request and its response, so
		/// the result modal can show its id.
		/// </summary>
		private Constants.StaticChallenge _skipChallenge;

		/// <summary>
		/// Maps to auto-select from when user selects "Random" map type.
		/// </summary>
		private List<int> _permittedRandomLevels = new List<int>();

		public Text _keychainUID;
		public Text _keychainToken;
		/// <summary>
		/// Selects the key prefix that DevKeychain uses. OnToggleKeychainEnvironment changes it.
		/// </summary>
		private string _keychainEnvironment = "development";
		/// <summary>
		/// OnGrantMods sends one DevAwardGear request per entry and waits for as many callbacks as
		/// this array has entries.
		/// </summary>
		private readonly string[] ModTables = { "rifle_mods", "bag_mods" };

		public class DevKeychain
		{
			//
			// DevKeychain is the back-end store which the dev options operate upon,
			// and is primarily intended for testing of environment switch features.
			//
			// It stores the keychain information on the device.
			//
			private static string gu3GetValueFromKeychain(string key, string def)
			{
				return Brameren.DeviceHelper.activity.Call<string>("getBackupValue", new object[]{ key, def });
			}
			private static void gu3SetValueToKeychain(string key, string val)
			{
				Brameren.DeviceHelper.activity.Call("setBackupValue", new object[]{ key, val });
			}

			private static void gu3DeleteValueFromKeychain(string key)
			{
				Debug.LogError("not implemented");
			}

			/// <summary>
			/// Namespaces keys per environment. For example, env "production" with key "uid" gives
			/// "svt:uid", while "development" gives "svt:development:uid". The comparison is exact,
			/// so any other spelling gets the longer form.
			/// </summary>
			private static string GetStreamUniqueKey(string env, string key)
			{
				if (("production" == env))
				{
					return "svt:" + key;
				}
				return "svt:" + env + ":" + key;
			}

			/// <summary>
			/// Get, Set and Delete all prefix the key first, so each environment reads and writes
			/// its own entries. Get returns def when the device call does.
			/// </summary>
			public static string Get(string env, string key, string def = "")
			{
				key = GetStreamUniqueKey(env, key);
				return gu3GetValueFromKeychain(key, def);
			}
			public static void Set(string env, string key, string val)
			{
				key = GetStreamUniqueKey(env, key);
				gu3SetValueToKeychain(key, val);
			}

			public static void Delete(string env, string key)
			{
				key = GetStreamUniqueKey(env, key);
				gu3DeleteValueFromKeychain(key);
			}
		}

		/// <summary>
		/// Hides the base Awake with new, so it must call base.Awake itself. It caches the Animator
		/// that PerformInvoke, PerformDismiss, Show and Hide use.
		/// </summary>
		protected new void Awake ()
		{
			base.Awake ();
			_animator = GetComponent<Animator>();
		}

		/// <summary>
		/// A coroutine that runs once and ends at once. The controls are filled before the map and
		/// mask lists are built, and _started is set last.
		/// </summary>
		protected IEnumerator Start()
		{
			// Disabled for the release build
			_testEorButton.SetActive(false);
			UpdateUI(PlayerProfile.instance);
			_levelSelectionRoot.SetActive(false);
			_debugRoot.SetActive(true);
			InitialiseAvailableMaps();
			InitialiseMaskCollections();

			_started = true;
			yield break;
		}

		/// <summary>
		/// Refreshes the controls each time the screen is re-enabled after its first start.
		/// </summary>
		protected void OnEnable()
		{
			if (_started)
			{
				UpdateUI(PlayerProfile.instance);
			}
		}

		public override void OnPlayerProfileUpdated(PlayerProfile pp)
		{
			UpdateUI (pp);
		}

		/// <summary>
		/// Returns without touching any control until the profile is initialized. The ID comes from
		/// PlayerProfile.instance, while the toggles come from pp.
		/// </summary>
		public void UpdateUI(PlayerProfile pp)
		{
			if (!PlayerProfile.initialized)
			{
				return;
			}
			_updating = true;
			_playerId.text = string.Format("ID: {0}", PlayerProfile.instance.publicID);
			_mmMode.text = "0.3.3614";
			_userLang.text = Brameren.DeviceHelper.GetUserLanguage();

			_useSniperBotToggle.isOn = pp.useSniperBot;
			_showBotDefsToggle.isOn = pp.botDefsAsTitles;
			_testBible.isOn = TextBible.instance.testMode;
			_noTimeLimit.isOn = pp.noTimeLimit;
			// Custom-map use counts as on whenever any custom map is stored.
			_useCustomMap.isOn = (PlayerProfile.customMap != null);
			// Inverted on purpose: the toggle is on when the debug UI is hidden, which matches
			// OnChangeHideFPS.
			_hideFPS.isOn = !Core.instance.debugUiVisible;
			_forceDailyRewardUI.isOn = pp.forceDailyRewardUI;

			_grantCashLabel.text = string.Format("+${0}", dCash);
			_grantGoldLabel.text = string.Format("+G{0}", dGold);
			UpdateXPButton();
			UpdateCustomersButton();
			_updating = false;
		}

		/// <summary>
		/// The button is hidden while the request is pending, so repeated taps cannot queue more
		/// grants. It is shown again in the callback on success or error.
		/// </summary>
		public void OnGrantGold()
		{
			PlayerProfile pp = PlayerProfile.instance;

			_grantGoldButton.SetActive(false);

			pp.DevAwardGold(dGold, delegate(string error)
				{
					if (!string.IsNullOrEmpty(error))
					{
						Debug.LogError(error);
					}
					_grantGoldButton.SetActive(true);
					Core.instance._navBars.UpdateCurrency(false);
				});
		}

		public void OnGrantCash()
		{
			PlayerProfile pp = PlayerProfile.instance;

			_grantCashButton.SetActive(false);

			pp.DevAwardCash(dCash, delegate( string error )
			    {
					if (!string.IsNullOrEmpty(error))
					{
						Debug.LogError(error);
					}
					_grantCashButton.SetActive (true);
					Core.instance._navBars.UpdateCurrency(true);
			});
		}

		/// <summary>
		/// Grants exactly the XP needed for the next level. For example, at level 3 with 850 XP and
		/// a level-4 threshold of 1000, it grants 150. At or above Constants.PlayerLevels.Count
		/// nothing is requested and the button stays visible.
		/// </summary>
		public void OnGrantXP()
		{
			PlayerProfile pp = PlayerProfile.instance;
			if (pp.Level < Constants.PlayerLevels.Count)
			{
				Int64 levelUp = Constants.GetExperienceForPlayerLevel(pp.Level + 1);
				Int64 xpUp = levelUp - pp.xp;
				
				_grantXPButton.SetActive(false);
				pp.DevAwardXP(xpUp, delegate( string error ) {
					if (!string.IsNullOrEmpty(error))
					{
						Debug.LogError(error);
					}
					_grantXPButton.SetActive(true);
				});
			}

		}

		private void SetMapButtonText() 
		{
			_cycleMapText.text = string.Format("Selected Map:\n{0}", Constants.Maps[_mapIndex].DisplayName);
		}

        /// <summary>
        /// Builds two selector lists: random, which holds only maps not marked WorkInProgress, and
        /// specific, which holds every map. For example, maps [A(WIP), B, C] give random entries B
        /// (the template itself) and C (a copy), and specific entries A (the template), B and C
        /// (copies).
        /// </summary>
        private void InitialiseAvailableMaps()
        {
            if (_lastMapIndex < 0)
            {
                for (int i = 0; i < Constants.Maps.Count; i++)
                {
                    if (Constants.Maps[i].SceneFile == NetworkController.loadedLevelName)
                    {
                        _mapIndex = i;
                        break;
                    }
                }
            }
            else
            {
                _mapIndex = _lastMapIndex;
            }
			
			// Every map added here starts as permitted, matching the true passed to each random
			// toggle's Initialise.
			_permittedRandomLevels.Clear ();
            for (int mapIndex = 0; mapIndex < Constants.Maps.Count; mapIndex++)
            {
                Constants.MapInfo mapInfo = Constants.Maps[mapIndex];

                if (!mapInfo.WorkInProgress)
                {
					GameObject selectableLevelRandomEntry;

					// All maps selectable as random.
					_permittedRandomLevels.Add(mapIndex);

					// The first permitted map reuses the template object itself, so no
					// unconfigured template is left in the list.
					if (_permittedRandomLevels.Count == 1) {
						selectableLevelRandomEntry = _randomSelectableLevelTemplate;
					} else {
						// Instantiate random map selector for this map.
						selectableLevelRandomEntry = Instantiate(_randomSelectableLevelTemplate);
					}

					SelectMapToggle randomLevelButton = selectableLevelRandomEntry.GetComponent<SelectMapToggle>();
					randomLevelButton.Initialise(mapIndex, mapInfo.DisplayName, true, OnRandomLevelSelectionsUpdated);
					// worldPositionStays is false, so the entry takes its layout from the parent
					// container and not from its old world position.
					selectableLevelRandomEntry.transform.SetParent(_randomLevelSelection.transform, false);
                }
					GameObject selectableLevelEntry;

					// The specific list counts every map, so map 0 always takes the template.
					if (mapIndex == 0) {
						selectableLevelEntry = _specificSelectableLevelTemplate;
					} else {
						// Instantiate specific map selector for this map.
						selectableLevelEntry = Instantiate(_specificSelectableLevelTemplate);
					}

					SelectMapButton levelButton = selectableLevelEntry.GetComponent<SelectMapButton>();
					levelButton.Initialise (mapIndex, mapInfo.DisplayName, OnSelectMap);

					selectableLevelEntry.transform.SetParent (_specificLevelSelection.transform, false);
            }

			SetMapButtonText();
        }

        /// <summary>
        /// Updates the list of available maps when user plays on a random map type.
        /// </summary>
        /// <param name="index"></param>
        /// <param name="available"></param>
        public void OnRandomLevelSelectionsUpdated(int index, bool available) {
			if (available) {
				_permittedRandomLevels.Add(index);
			} else {
				_permittedRandomLevels.Remove(index);
			}
        }

        /// <summary>
        /// Replaces the stored custom map only when custom-map use is already on, so picking a map
        /// does not turn that use on. It also closes the selection panel and returns to the debug
        /// root.
        /// </summary>
        public void OnSelectMap(int index)
        {
			_mapIndex = index;
			if (PlayerProfile.customMap != null)
			{
				PlayerProfile.customMap = Constants.Maps[index];
			}
			Debug.Log(string.Format("OnSelectMap: {0}", Constants.Maps[_mapIndex].DisplayName));
			_debugRoot.SetActive(true);
			_levelSelectionRoot.SetActive(false);
			SetMapButtonText();
        }

		/// <summary>
		/// Stores the currently selected map as the custom map, or clears it when use is false.
		/// </summary>
		public void UseCustomMap(bool use)
		{
			PlayerProfile.customMap = (!use) ? null : Constants.Maps[_mapIndex];
		}

		public void OnLoadMap()
		{
		}

		/// <summary>
		/// Returns (null, null) when StandardChallengesIndex is -1, or when it is past the last
		/// challenge and there are no challenge messages. With messages, FindActiveChallenge
		/// chooses one, and its ChallengeID is parsed as an index into Constants.Challenges.
		/// Otherwise the challenge at StandardChallengesIndex is returned with a null message; for
		/// example, index 2 with no messages gives Challenges[2].
		/// </summary>
		private static void GetActiveChallenge(out Constants.StaticChallenge challenge, out ChallengeMessage completionMessage)
		{
			challenge = null;
			completionMessage = null;

			PlayerProfile pp = PlayerProfile.instance;
			
			// Possibly have partially completed challenge
			Dictionary<int, ChallengeMessage> challengeMessages = pp.ChallengeMessages;
			
			int lastCompleteChallenge = pp.StandardChallengesIndex;
			int messagesCount = 0;
			if (challengeMessages != null)
			{
				messagesCount = challengeMessages.Count;
			}
			if ((lastCompleteChallenge == -1) || ((lastCompleteChallenge > (Constants.Challenges.Count - 1)) && (messagesCount == 0)))
			{
				// Done
				return;
			}
			if (messagesCount > 0)
			{
				// Partially complete
				completionMessage = Constants.ChallengeBase.FindActiveChallenge(challengeMessages);
				if (completionMessage != null)
				{
					// int.Parse throws on a non-numeric ChallengeID, and an out-of-range value
					// throws on the list index.
					challenge = Constants.Challenges[int.Parse(completionMessage.ChallengeID)];
				}
			}
			else
			{
				// Nothing complete at all
				challenge = Constants.Challenges[lastCompleteChallenge];
			}
		}

		/// <summary>
		/// Proceeds only for an active challenge that has no completion message yet. An already
		/// completed one shows an error, and no active challenge does nothing. The button stays
		/// hidden until CompleteChallengeResponse.
		/// </summary>
		public void OnCompleteChallenge()
		{
			Constants.StaticChallenge nextChallenge;
			ChallengeMessage completionMessage;
			GetActiveChallenge(out nextChallenge, out completionMessage);
			if (nextChallenge != null)
			{
				if (null == completionMessage)
				{
					_completeChallengeButton.SetActive(false);
					_skipChallenge = nextChallenge;
					PlayerProfile.instance.SkipChallenge(CompleteChallengeResponse);
				}
				else
				{
					ShowSkipError(string.Format("Already completed '{0}", nextChallenge.id));
				}
			}
		}

		/// <summary>
		/// Response from challenge complete
		/// </summary>
		private void CompleteChallengeResponse(string err, Dictionary<string, Brameren.ParseNode> response)
		{
			Core.instance._navBars.UpdateCurrency(true);

			if (!string.IsNullOrEmpty(err))
			{
				// Something went wrong
				ShowSkipError(err);
			}
			else
			{
				// Success
				ModalParams mp;
				int index;
                mp = new ModalParams();
				mp.Type = ModalType.Status;
				mp.Features = ModalFeature.Ok;
				mp.Title = "Skip OK";
				mp.Message = string.Format("Completed: '{0}'", _skipChallenge.id);
				Core.instance.ShowModal(out index, mp);

				_skipChallenge = null;
			}
			_completeChallengeButton.SetActive(true);
		}

		public void OnClearReview()
		{
			PlayerProfile.instance.DevClearUserReview(null);
		}
		
		/// <summary>
		/// Example usage of player profile to complete challenges
		/// </summary>
		public void OnSkipChallenge()
		{
			Constants.StaticChallenge nextChallenge;
			ChallengeMessage completionMessage;
			GetActiveChallenge(out nextChallenge, out completionMessage);
			if (nextChallenge != null)
			{
				_skipChallengeButton.SetActive(false);
				PlayerProfile pp = PlayerProfile.instance;
				_skipChallenge = nextChallenge;
				if (completionMessage != null)
				{
					// Just claim everything
					pp.ClaimItems(completionMessage, ClaimOnlyChallengeResponse);
				}
				else
				{
					pp.SkipChallenge(SkipChallengeResponse);
				}
			}
			else
			{
				ShowSkipError("No current challenge");
			}
		}

		/// <summary>
		/// Static, so callbacks can use it without instance state. The modal index it receives is
		/// discarded.
		/// </summary>
		private static void ShowSkipError(string err)
		{
			ModalParams mp;
			int index;
            mp = new ModalParams();
			mp.Type = ModalType.Error;
			mp.Features = ModalFeature.Ok;
			mp.Title = "Skip Failed";
			mp.Message = err;
			Core.instance.ShowModal(out index, mp);
		}

		/// <summary>
		/// Response from claim items only
		/// </summary>
		private void ClaimOnlyChallengeResponse(string err, Dictionary<string, Brameren.ParseNode> response)
		{
			if (!string.IsNullOrEmpty(err))
			{
				// Something went wrong
				ShowSkipError(err);
				_skipChallenge = null;
				_skipChallengeButton.SetActive(true);
			}
			else
			{
				EndSkip ();
			}
		}

		/// <summary>
		/// Queries again after the claim so the modal can name the next challenge, or "NONE". It
		/// reads _skipChallenge.id, which OnSkipChallenge sets before the chain starts.
		/// </summary>
		private void EndSkip()
		{
			Constants.StaticChallenge nextChallenge;
			ChallengeMessage completionMessage;
			GetActiveChallenge(out nextChallenge, out completionMessage);
			
			// Even if no more active challenges, we should get here OK
			ModalParams mp;
			int index;
            mp = new ModalParams();
			mp.Type = ModalType.Status;
			mp.Features = ModalFeature.Ok;
			mp.Title = "Skip OK";
			mp.Message = string.Format("Skipped: '{0}', Next: '{1}'", _skipChallenge.id, (nextChallenge == null) ? "NONE" : nextChallenge.id);
			Core.instance.ShowModal(out index, mp);
			Core.instance._navBars.UpdateCurrency(true);
			_skipChallenge = null;
			_skipChallengeButton.SetActive(true);
		}
		
		/// <summary>
		/// Response from skip challenge
		/// </summary>
		private void SkipChallengeResponse(string err, Dictionary<string, Brameren.ParseNode> response)
		{
			Core.instance._navBars.UpdateCurrency(true);
			if (!string.IsNullOrEmpty(err))
			{
				// Something went wrong
				ShowSkipError(err);
				_skipChallengeButton.SetActive(true);
			}
			else
			{
				Constants.StaticChallenge nextChallenge;
				ChallengeMessage completionMessage;
				GetActiveChallenge(out nextChallenge, out completionMessage);
				if (completionMessage != null)
				{
					// Just claim everything
					PlayerProfile.instance.ClaimItems(completionMessage, ClaimOnlyChallengeResponse);
				}
				else
				{
					ShowSkipError("No completion message found");
					_skipChallengeButton.SetActive(true);
				}
			}
		}

		/// <summary>
		/// The level shown is computed from the raw XP, not read from pp.Level.
		/// </summary>
		private void UpdateXPButton()
		{
			PlayerProfile pp = PlayerProfile.instance;
			int xp = pp.xp;
			int level = Constants.ComputePlayerLevel(xp);

			_grantXPLabel.text = string.Format("Level {0}\n(XP {1})", level, xp);
		}

		private void UpdateCustomersButton()
		{
			PlayerProfile pp = PlayerProfile.instance;
			int customers = pp.customers;

			int displayRank = pp.DisplayRank;
			_grantCustomersLabel.text = string.Format("Rank {0}\n(C {1})", displayRank, customers);
		}

		/// <summary>
		/// Grants the customers missing to reach the next rank. For example, at rank index 2 with
		/// 250 customers and a rank-3 threshold of 300, it grants 50. Nothing is requested at max
		/// rank.
		/// </summary>
		public void OnGrantCustomers()
		{
			PlayerProfile pp = PlayerProfile.instance;
			int rank = Constants.ComputePlayerRankIndex(pp.customers);
			
			if (!Constants.IsMaxRank(rank))
			{
				int needCustomers = Constants.GetCustomersForRank(rank + 1);
				int delta = needCustomers - pp.customers;

				pp.DevAwardCustomers(delta, delegate(string error)
				    {
						if (!string.IsNullOrEmpty(error))
						{
						    Debug.LogError(error);
						}
						_grantCustomersButton.SetActive(true);
				});
			}
		}

		/// <summary>
		/// All four gear buttons switch together, so any gear request blocks every gear grant until
		/// its callback.
		/// </summary>
		private void ShowGrantGearButtons(bool show)
		{
			_grantMasksButton.SetActive(show);
			_grantBagsButton.SetActive(show);
			_grantRiflesButton.SetActive(show);
			_grantModsButton.SetActive(show);
		}

		/// <summary>
		/// Reuses the container's existing children in order, and clones child 0 when there are
		/// more collections than children. For example, 2 children and 5 collections create 3
		/// copies. Child 0 must exist, or GetChild(0) throws.
		/// </summary>
		private void InitialiseMaskCollections()
		{
			Transform prefabTransform = _maskCollectionContainer.GetChild(0);
			int childCount = _maskCollectionContainer.childCount;
			int childIndex = 0;
			List<Constants.MaskCollection> collections = Constants.MaskCollections;
			int count = collections.Count;
			for (int i=0; i<count; i++)
			{
				Constants.MaskCollection collection = collections[i];
				RectTransform rectTransform;
				if (childIndex < childCount)
				{
					rectTransform = _maskCollectionContainer.GetChild(childIndex) as RectTransform;
				}
				else
				{
					GameObject rectGame = GameObject.Instantiate(prefabTransform.gameObject);
					rectTransform = rectGame.transform as RectTransform;
					rectTransform.SetParent(_maskCollectionContainer, false);
				}
				childIndex++;

				Button button = rectTransform.GetComponent<Button>();

				UpdateMaskButton(collection, button);
				BindMaskButton(collection, button);
			}
		}

		/// <summary>
		/// Counts how many masks in the collection appear among the owned items. The break stops a
		/// mask owned more than once from counting twice. For example, 2 of 4 masks owned gives
		/// "id: 2/4".
		/// </summary>
		private void UpdateMaskButton(Constants.MaskCollection collection, Button button)
		{
			PlayerProfile pp = PlayerProfile.instance;
			IList<InventoryItem> items = pp.ownedMasks;
			List<Constants.ThiefMask> masks = collection.masks;
			int masksCount = masks.Count;
			int owned = 0;
			for (int masksIndex = 0; masksIndex < masksCount; masksIndex++) 
			{
				Constants.ThiefMask mask = masks[masksIndex];
				for (int itemIndex = 0; itemIndex < items.Count; itemIndex++) 
				{
					if (items[itemIndex].commodity == (Constants.Commodity)mask) 
					{
						owned++;
						break;
					}
				}
			}
			// The label is expected on the button's first child.
			Text text = button.transform.GetChild(0).GetComponent<Text>();
			text.text = string.Format("{0}: {1}/{2}", collection.id, owned, masksCount);
		}

		private void BindMaskButton(Constants.MaskCollection collection, Button button)
		{
			// The lambda captures this collection and button, so each button grants and refreshes
			// only its own collection. AddListener adds to any listeners already present.
			button.onClick.AddListener(() =>  {
					OnClickedMaskCollection(collection, button); });
		}

		/// <summary>
		/// Keeps a "Please wait..." modal open during the request. The callback refreshes the count
		/// and dismisses the modal using the index ShowModal returned.
		/// </summary>
		private void OnClickedMaskCollection(Constants.MaskCollection collection, Button button)
		{
			int modal;
			ModalParams params1;
            params1 = new ModalParams();
			params1.Type = ModalType.Message;
			params1.Title = collection.id;
			params1.Message = "Please wait...";
			Core.instance.ShowModal(out modal, params1);
			List<Constants.ThiefMask> masks = collection.masks;
			int maskCount = masks.Count;
			List<Constants.Commodity> gear = new List<Constants.Commodity>(maskCount);
			for (int i=0; i<maskCount; i++)
			{
				gear.Add((Constants.Commodity)masks[i]);
			}
			PlayerProfile pp = PlayerProfile.instance;
			pp.DevAwardGear (gear, delegate( string error ) { if (!string.IsNullOrEmpty(error))
			{
					Debug.LogError(error);
				}
				UpdateMaskButton(collection, button);
				Core.instance.DismissModal (ref modal);
			});
		}

		public void OnClickForceUpgrade()
		{
			Core core = Core.instance;
			if (null != core)
			{
				core.DevServerModal(true);
			}
		}

		public void OnClickServerMaintenance()
		{
			Core core = Core.instance;
			if (null != core)
			{
				core.DevServerModal(false);
			}
		}

		/// <summary>
		/// Each sub-panel opens by hiding the main menu and closes by showing it again, so only one
		/// is visible at a time.
		/// </summary>
		public void OnClickMatchSettings()
		{
			_matchSettingsTransform.gameObject.SetActive(true);
			_menuTransform.gameObject.SetActive(false);
		}

		public void OnReturnFromMatchSettings()
		{
			_matchSettingsTransform.gameObject.SetActive(false);
			_menuTransform.gameObject.SetActive(true);
		}

		public void OnClickKeychainSettings()
		{
			FillKeychainDisplay();
			_keychainTransform.gameObject.SetActive(true);
			_menuTransform.gameObject.SetActive(false);
		}

		public void OnReturnFromKeychainSettings()
		{
			_keychainTransform.gameObject.SetActive(false);
			_menuTransform.gameObject.SetActive(true);
		}

		/// <summary>
		/// Reads uid and token under the current environment's prefix. Absent values show Get's
		/// default of an empty string.
		/// </summary>
		private void FillKeychainDisplay()
		{
			_keychainUID.text = DevKeychain.Get(_keychainEnvironment, "uid");
			_keychainToken.text = DevKeychain.Get(_keychainEnvironment, "token");
		}

		//
		// Environments
		//
		public void OnToggleKeychainEnvironment(string environment)
		{
			_keychainEnvironment = environment;
			// update the UI.
			FillKeychainDisplay();
		}

		public void OnClearKeychainEnvironment()
		{
			{
				ModalParams mp;
				int index;
	            mp = new ModalParams();
                mp.Type = ModalType.Status;
				mp.Features = ModalFeature.Ok;
				mp.Title = "Sorry";
				mp.Message = "This operation is not supported on Android.";
				Core.instance.ShowModal(out index, mp);
			}
		}

		public void OnClickLanguage()
		{
			_languageTransform.gameObject.SetActive(true);
			_menuTransform.gameObject.SetActive(false);
		}

		public void OnReturnFromLanguage()
		{
			_languageTransform.gameObject.SetActive(false);
			_menuTransform.gameObject.SetActive(true);
		}

		/// <summary>
		/// "thief_masks" opens the per-collection mask panel instead of sending a request. Any
		/// other string is passed to DevAwardGear as the gear name.
		/// </summary>
		public void OnGrantGear(string gear)
		{
			if ("thief_masks" == gear)
			{
				_maskCheatTransform.gameObject.SetActive(true);
				_menuTransform.gameObject.SetActive(false);
			}
			else
			{
				ShowGrantGearButtons(false);
				PlayerProfile pp = PlayerProfile.instance;
				pp.DevAwardGear(gear, delegate( string error ) { if (!string.IsNullOrEmpty(error))
				{
						Debug.LogError(error);
					}
					ShowGrantGearButtons(true);
				});
			}
		}

		public void OnReturnFromMasks()
		{
			Debug.Log("OnReturnFromMasks");

			_maskCheatTransform.gameObject.SetActive(false);
			_menuTransform.gameObject.SetActive(true);
		}

		/// <summary>
		/// Sends all table requests at once. The closures share count, so the buttons return only
		/// when the last callback arrives; for example, with 2 tables the second callback raises
		/// count to 2. Failed calls count too.
		/// </summary>
		public void OnGrantMods()
		{
			ShowGrantGearButtons(false);
			PlayerProfile pp = PlayerProfile.instance;
			int count = 0;
			for (int n=0; n<ModTables.Length; n++)
			{
			    pp.DevAwardGear(ModTables[n], delegate( string error ) { if (!string.IsNullOrEmpty(error))
			    {
						Debug.LogError(error);
					}
					if (ModTables.Length == ++count)
					{
						ShowGrantGearButtons(true);
					}
			    });
			}
		}

		/// <summary>
		/// Like the other OnChange handlers, it ignores changes made by UpdateUI while _updating is
		/// set.
		/// </summary>
		public void OnChangeShowBotDefs(bool on)
		{
			if (!_updating)
			{
				PlayerProfile pp = PlayerProfile.instance;
				pp.SetBotDefsAsTitles(on);
			}
		}

		public void OnChangeTestBible(bool on)
		{
			if (!_updating)
			{
				TextBible.instance.TestMode(on);
			}
		}	

		public void OnChangeUseAutoSignIn(bool on)
		{
			if (!_updating)
			{
				// The toggle means auto sign-in is enabled, so the profile receives the inverse as
				// the disable flag.
				PlayerProfile.instance.SetDisableAutoSignIn(!on);
			}
		}

		public void OnChangeNoTimeLimit(bool on)
		{
			if (!_updating)
			{
				PlayerProfile.instance.SetNoTimeLimit(on);
			}
		}

		public void OnChangeHideFPS(bool on)
		{
			if (!_updating)
			{
				Core.instance.debugUiVisible = !on;
			}
		}

		public void OnChangeForceDailyRewardsUI(bool on)
		{
			if (!_updating)
			{
				PlayerProfile.instance.SetForceDailyRewardUI(on);
			}
		}

		public void OnTestEOR()
		{
			if (eventListener != null)
			{
				eventListener.OnEvent(Noteable.DevTestEOR);
			}
		}

		/// <summary>
		/// The notification is created with 15 as its first argument, and the same 15-second offset
		/// added to DateTime.Now is used only in the text shown.
		/// </summary>
		public void OnTestLocalNotification()
		{
			var triggerDate = DateTime.Now.AddSeconds(15);
			var description = string.Format("Triggered @{0}", triggerDate);
			var notificationName = string.Empty;
			var notification = new Brameren.DeviceHelper.LocalNotificationParams(15, "Test", description);
			Brameren.DeviceHelper.SetLocalNotification(notification);
			notificationName = string.Format("Will trigger  @{0}",triggerDate);

			{
				ModalParams mp;
				int index;
	            mp = new ModalParams();
				mp.Type = ModalType.Status;
				mp.Features = ModalFeature.Ok;
				mp.Title = "Local Notification";
				mp.Message = notificationName;
				Core.instance.ShowModal(out index, mp);
			}
		}

		public void OnSkipTutor()
		{
			PlayerProfile pp = PlayerProfile.instance;
			pp.DevSkipTutorials(delegate(string ok) {
			});
		}

		public void OnResetUser()
		{
			_resetUserButton.SetActive(false);
			PlayerProfile pp = PlayerProfile.instance;
			pp.DevResetUser(OnResetUserResponse);
		}

		/// <summary>
		/// Runs on success or error, showing the button again and resetting the mask on vaultThief
		/// when one is set.
		/// </summary>
		private void OnResetUserResponse(string error)
		{
			if (!string.IsNullOrEmpty(error))
			{
				Debug.LogError(error);
			}
			_resetUserButton.SetActive(true);
			if (vaultThief != null)
				vaultThief.ResetMask();
		}


		/// <summary>
		/// Resets to the main menu with the mask panel closed before playing the show animation, at
		/// the speed stored in state.
		/// </summary>
		protected override void PerformInvoke()
		{
			_animator.speed = state._mecanimSpeed;
			_menuTransform.gameObject.SetActive(true);
			_maskCheatTransform.gameObject.SetActive(false);
			Show();
		}

		protected override void PerformDismiss()
		{
			_animator.speed = state._mecanimSpeed;
			Hide();
		}

		protected override void ResetDismissedComponents()
		{
			this.OnDismissed();
		}

		private void Show()
		{
			_animator.SetBool(_animIdShow, true);
		}

		/// <summary>
		/// Returns the panels to the main-menu layout before hiding, so the next show starts from
		/// the menu.
		/// </summary>
		private void Hide()
		{
			_menuTransform.gameObject.SetActive(true);
			_maskCheatTransform.gameObject.SetActive(false);
			_languageTransform.gameObject.SetActive(false);
			_matchSettingsTransform.gameObject.SetActive(false);
			_animator.SetBool(_animIdShow, false);
		}

		/// <summary>
		/// Forwards to ResetDismissedComponents, which calls OnDismissed. OnShown calls OnInvoked
		/// in the same way.
		/// </summary>
		public void OnHidden()
		{
			ResetDismissedComponents();
		}

		public void OnShown()
		{
			this.OnInvoked();
		}
	}
}
