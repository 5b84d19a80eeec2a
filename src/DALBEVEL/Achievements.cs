using Brameren;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;



namespace DALBEVEL
{
    /// <summary>
    /// Screen listing achievements with progress, a detail bubble for the selected one and a claim
    /// button for collectable rewards.
    /// </summary>
    public class Achievements : StoreScreen
    {
        /***
         *  Public variables
        ***/
        
        /// <summary>
        /// The text element showing the current completed achievements out of total.
        /// </summary>
        public UnityEngine.UI.Text CountDisplay;

        /// <summary>
        /// The camera that renders the in-game UI.
        /// </summary>
        public Camera uiCamera;
		
		/// <summary>
		/// The RectTransform for this menu.
		/// </summary>
        public RectTransform _menuTransform;

        /// <summary>
        /// Cached _animator reference.
        /// </summary>
        private Animator _animator;

        /// <summary>
        /// The AchievementButton prefab.
        /// </summary>
        public AchievementButton AchievementsPanelPrefab;

        /// <summary>
        /// The reward sprite.
        /// </summary>
        public UnityEngine.UI.Image rewardSprite;

        /// <summary>
        /// The text showing for the rewards (tries to be universal for coins and token text right now)
        /// </summary>
        public UnityEngine.UI.Text RewardTitle;

        /// <summary>
        /// The container holding the list of achievement buttons
        /// </summary>
        public GameObject AchievementContainer;
		
		/// <summary>
		/// The claim item button.
		/// </summary>
		public GameObject ClaimButton;

        /// <summary>
        /// The reward panel holding individual rewards for an achievement.
        /// </summary>
        public RewardPanel RewardPanelPrefab;

        /// <summary>
        /// Panel container that holds rewards.
        /// </summary>
        public GameObject RewardContainer;

        /// <summary>
        /// Holder that manages particle effects across all of the achievement buttons
        /// </summary>
        public Transform _particleContainer;

        /// <summary>
        /// The particle effect for when an achievement is claimed
        /// </summary>
        public GameObject ClaimedParticle;

        /// <summary>
        /// Root container used for scaling in and out
        /// </summary>

        public RectTransform rootContainer;

        public UnityEngine.UI.Text BubbleTitle, BubbleDescription, BubbleValues;

        /***
         *  Private variables
        ***/

        private bool _started;

        // Model stuff
        private AchievementMessage _currentMessage;

        /// <summary>
        /// The current selected achievement button
        /// </summary>
        private AchievementButton _selectedButton;

        protected void Awake()
        {
            base.Awake();
            _animator = GetComponent<Animator>();
        }

        protected override void UpdateContents()
        {
        }

        protected override void ShowConversation()
        {
        }

        protected override void HideConversation()
        {
        }

        /// <summary>
        /// Start runs once; later re-enables refresh through OnEnable, which waits for the started
        /// flag so the first refresh is not doubled.
        /// </summary>
        protected IEnumerator Start()
        {
            // NOTE: Related to issue-484.
            SetSpeechBubble(string.Empty, string.Empty, string.Empty);
            ClaimButton.SetActive(false);

            // Make sure we've received the player profile so we can populate the achievements.
			OnPlayerProfileUpdated(PlayerProfile.instance);
            _started = true;
            yield break;
        }

        protected void OnEnable()
        {
            // Skipped before Start has run, because Start performs the first population itself.
            if (_started)
            {
                OnPlayerProfileUpdated(PlayerProfile.instance);
            }
        }

        private static string GetAchievementsText(string key)
        {
            return TextBible.instance.GetText("achievements_text", key);
        }

        public override void OnPlayerProfileUpdated(PlayerProfile pp)
        {
            if (null != pp && null != Core.instance)
            {
                /**
                 *  Show the achievements with progress bars.
                 */
                int active = 0;
                int completed = 0;

                Transform destContainer = AchievementContainer.transform;
                // Children already under the container are reused before any new button is
                // instantiated, so the list is rebuilt in place on every profile update.
                int existing = destContainer.childCount;

                List<Constants.Achievement> mainAchievements = Constants.Achievements;
                int count = mainAchievements.Count;
                for (int i = 0; i < count; ++i)
                {
                    var achievement = mainAchievements[i];
                    if (!achievement.available)
                    {
                        continue;
                    }

                    if (Constants.AchievementType.Mask == achievement.category)
                    {
                        continue;
                    }

                    // HACK: We only want to show basic achievements until we decide whether it's OK to hijack the
                    // rarity and achievement types on the back-end.
                    if (Constants.CommodityQuality.Bronze != achievement.quality)
                    {
                        continue;
                    }

                    // Create a new AchievementButton if we don't have a spare one.
                    AchievementButton ab;
                    // Buttons are filled in order, so child index equals the count of shown
                    // achievements so far; for example with 4 existing children and 6 shown
                    // achievements, indices 0-3 are reused and 2 new ones are created.
                    if (active < existing)
                    {
                        Transform child = destContainer.GetChild(active);
                        child.gameObject.SetActive(true);

                        ab = child.GetComponent<AchievementButton>();
					}
					else
                    {
                        ab = Instantiate(AchievementsPanelPrefab);
                        ab.transform.SetParent(destContainer, false);
                    }
					
					// Counts only achievements that passed every filter, so it doubles as the
					// total shown in the overall count.
					active++;
                    
					ab.Init(achievement, OnClickAchievement);
                }
				
				// NOTE: Intentionally disable excess buttons rather than destroying them because it's likely that
				// completing an achievement will enable an inactive button.
                while (active < existing) destContainer.GetChild(active++).gameObject.SetActive(false);

                completed = pp.CompletedAchievements.Count;

                // The total is the number of shown buttons, while the completed figure comes from
                // the profile and is not filtered the same way.
                CountDisplay.text = string.Format(GetAchievementsText("FMT_OVERALL_COUNT"), completed, active);
            }
        }

        /// <summary>
        /// Get the progress of the specified achievement.
        /// </summary>
        /// <returns>The current progress.</returns>
        /// <param name="achievement">Achievement goal.</param>
        public static int GetCurrentStatValue(Constants.Achievement achievement)
        {
            // Achievements that watch a collection report no progress.
            if (!string.IsNullOrEmpty(achievement.collection_to_watch))
            {
                // A negative value means no numeric progress; FormatProgress returns an empty
                // string for it.
                return -1;
            }

            int current = 0;
            // A profile stat is used only when no stat name is set; an unknown profile stat name
            // leaves progress at zero.
            if (string.IsNullOrEmpty(achievement.stat) && !string.IsNullOrEmpty(achievement.profile_stat))
            {
                var _pp_stat = achievement.profile_stat;
				switch (_pp_stat)
				{
				case "lastLevel":
					current = PlayerProfile.instance.lastLevel;
					break;
				case "lastRank":
					current = PlayerProfile.instance.lastRank;
					break;
				}
            }
            else
            {
                // Default to current level stat.
                current = (int)PlayerProfile.instance.stats.GetStat(achievement.stat);
            }

            return current;
        }

        private void SelectButton(AchievementButton button, bool selected)
        {
            button.isSelected = selected;
        }

        private void OnClickAchievement(AchievementButton button)
        {
            if (null != _selectedButton)
            {
                SelectButton(_selectedButton, false);
            }

            _selectedButton = button;
            SelectButton(_selectedButton, true);

            UpdateDescription();
        }

        /// <summary>
        /// Formats the progress of the goal achievement.
        /// </summary>
        /// <returns>The progress text.</returns>
        /// <param name="achievement">Achievement goal.</param>
        /// <param name="current">Current.</param>
        private static string FormatProgress(Constants.Achievement achievement, int current)
        {
            string progress = string.Empty;
            int target = achievement.value;
            // Progress text needs a non-negative current value and a positive target, so
            // collection achievements and zero targets show nothing.
            if (0 <= current && 0 < target)
            {
                float foo;
                progress = Constants.FormatProgress(achievement.progressFormat, achievement.comparator, current, target, out foo);
            }

            return progress;
        }

        private void UpdateDescription()
        {
            AchievementButton achievementButton = _selectedButton;
            if (null == _selectedButton)
            {
                return;
            }

            Constants.Achievement achievement = achievementButton.Goal;

            string progress = string.Empty;
            int current = GetCurrentStatValue(achievement);
            if (0 < achievement.value)
            {
                progress = FormatProgress(achievement, current);
            }
            

            // The claim button is shown only while the selected achievement is collectable.
            ClaimButton.SetActive(AchievementButton.AchievementState.Collectable == achievementButton.State);

            // Kept so the claim request sends the message of the achievement that was selected at
            // that moment.
            _currentMessage = achievementButton.AchievementMsg;

            //NOTE: See issue #572
            string description = TextBible.instance.GetText("achievements_descriptions_long_text", achievement.id);

            // Once an achievement is collectable or completed, its unlocked message replaces the
            // long description text.
            if (AchievementButton.AchievementState.Collectable == achievementButton.State ||
                AchievementButton.AchievementState.Completed == achievementButton.State)
            {
                description = achievement.unlockedMessage;
            }
                
            SetSpeechBubble(achievement.description, description, progress);

            SetReward(achievement.rewards);
        }

        private void SetSpeechBubble(string title, string description, string values)
        {
            BubbleTitle.text = title;
            BubbleDescription.text = description;
            BubbleValues.text = values;
        }

        private void SetReward(Dictionary<string, int> rewards)
        {
            // Container for rewards and number of reward panels.
            Transform destContainer = RewardContainer.transform;
            int existing = destContainer.childCount;

            int active = 0;

            int count = rewards.Count;
            // The reward title is hidden when the achievement has no rewards.
            RewardTitle.gameObject.SetActive(0 < count);
			foreach(KeyValuePair<string,int> pair in rewards)
			{
                RewardPanel rp;
                // Same reuse scheme as the achievement list: existing panels are filled first,
                // extras are created, and leftovers are disabled below.
                if (active < existing)
				{
					Transform child = destContainer.GetChild(active);
					child.gameObject.SetActive(true);
					
					rp = child.GetComponent<RewardPanel>();
                }
				else
				{
                    rp = Instantiate(RewardPanelPrefab);
                    rp.transform.SetParent(destContainer, false);
                }

                rp.Setup(pair.Key, pair.Value);
                active++;
			}

            // NOTE: Intentionally disable excess panels rather than destroying them.
            for (; active < existing; destContainer.GetChild(active++).gameObject.SetActive(false)) ;
        }

        public void ClaimItemsResponse(string err, Dictionary<string, Brameren.ParseNode> response)
        {
            Core.instance._navBars.UpdateCurrency(true);
        }

        public void OnClaimClicked()
        {
            // Stays false unless a claim is made, so the claim button is hidden after any click
            // that does not leave the achievement still collectable.
            bool isButtonVisible = false;
			
			// NOTE: Protect against double-invoking this.
            if (AchievementButton.AchievementState.Collectable == _selectedButton.State)
            {
                if (null != PlayerProfile.instance)
                {
                    PlayerProfile pp = PlayerProfile.instance;

                    //Spawn the particle where the achievement button gets collected
                    GameObject particleInstance = GameObject.Instantiate(ClaimedParticle) as GameObject;
                    // Placed slightly toward the camera on z so the particle draws in front of the
                    // button.
                    particleInstance.transform.position = _selectedButton.transform.position + new Vector3(0.0f, 0.0f, -0.1f);
                    particleInstance.transform.SetParent(_particleContainer);

                    // NOTE: Save the message for callback.
                    pp.ClaimItems(_currentMessage, ClaimItemsResponse);
                    MetaAnalytics.OnClaimReward(_currentMessage);

                    // The goal is refreshed after the claim call so the new state decides whether
                    // the button stays visible.
                    _selectedButton.UpdateGoal();

                    isButtonVisible = AchievementButton.AchievementState.Collectable == _selectedButton.State;
                    UpdateDescription();
                }
            }

            ClaimButton.SetActive(isButtonVisible);
        }

        protected override void PerformInvoke()
        {
            // NOTE: Repeat speed for this screen as it is the dominant animation.
            if (null != state)
            {
                _animator.speed = state._mecanimSpeed;
            }

            InvokeMrThumb();

            Show();
        }

        protected override void PerformDismiss()
        {
            if (null != state)
            {
                _animator.speed = state._mecanimSpeed;
            }

            // Clears the selection on dismiss so the next showing starts with no highlighted
            // button and no stale claim target.
            if (null != _selectedButton)
            {
                SelectButton(_selectedButton, false);
                _selectedButton = null;
                ClaimButton.SetActive(false);
            }

            DismissMrThumb();

            Hide();
        }

		protected override void ResetDismissedComponents()
		{
			OnDismissed();
		}

        private void Show()
        {
            // Animate onto the screen.
            _animator.SetBool(_animIdShow, true);

            PlayerProfile.instance.RefreshAchievements();
        }

        private void Hide()
        {
            _animator.SetBool(_animIdShow, false);
        }

        //Animation Event Calls
        public void OnHidden()
        {
			ResetDismissedComponents();
        }

        public void OnShown()
        {
            OnInvoked();
        }
    }
}
