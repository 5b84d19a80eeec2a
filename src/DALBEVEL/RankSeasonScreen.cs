/*
 * Drives the rank season screen. On invoke it takes the current season and fills the title,
 * description, reward rows and elite promos from the season's comma-separated strings. If the
 * current season is not active it shows the last season instead, or blanks the screen when there
 * is none. Showing and hiding run through an animator bool, with OnShown and OnHidden passing on
 * to OnInvoked and the dismissed reset. Each frame, Update eases the scroll toward the player's
 * achieved reward or back to the top, and refreshes the end countdown once a second while the
 * current season is active.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace DALBEVEL
{
    internal class RankSeasonScreen : UiScreen
    {
        public Text seasonTitle;
        public Text seasonDescription;
        public GameObject rewardContainer;
        public ScrollRect contentScroll;
        public GameObject seasonEnds;
        public Text seasonEndsDate;
        public Animator animator;
        public RankSeasonRewardElite[] eliteRewards;
        public SeasonScoring seasonScoring;

        /// <summary>
        /// Row that Update scrolls toward: the first achieved reward row, cleared once the scroll
        /// settles on it.
        /// </summary>
        private RankSeasonReward myReward;
        /// <summary>
        /// Starts true so Update eases back to the top, unless UpdateContents finds an achieved
        /// reward and clears it.
        /// </summary>
        private bool resetScroll = true;
        private Constants.RankSeason currentSeason;
        /// <summary>
        /// Season whose data is on screen: the current season, or the last season when the current
        /// one is not active.
        /// </summary>
        private Constants.RankSeason displaySeason;
        /// <summary>
        /// Seconds left until the next countdown refresh in Update.
        /// </summary>
        private float endsOnUpdate = 1f;

        protected override void PerformInvoke()
        {
            currentSeason = Constants.GetCurrentSeason();
            displaySeason = currentSeason;
            // Contents are filled before Show so the first animated frame already has the season's
            // text and rows.
            UpdateContents();
            contentScroll.verticalNormalizedPosition = 1f;
            Show();
        }

        protected override void PerformDismiss()
        {
            Hide();
            if (seasonScoring.isShowing())
                seasonScoring.Hide();
        }

        protected override void ResetDismissedComponents()
        {
            OnDismissed();
        }

        private void Show()
        {
            animator.SetBool(_animIdShow, true);
        }

        public void OnShown()
        {
            OnInvoked();
        }

        private void Hide()
        {
            animator.SetBool(_animIdShow, false);
        }

        public void OnHidden()
        {
            // when the animator hide state completes
            // and the gameobject gets disabled
            ResetDismissedComponents();
        }

        public void OnGoToEliteLeaderboards()
        {
            if (eventListener != null)
                eventListener.OnEvent(Noteable.RequestEliteLeaderboards);
        }

        private void TeaseRankSeason()
        {
            seasonTitle.text = string.Empty;
            seasonDescription.text = string.Empty;

            for (int i = 0; i < rewardContainer.transform.childCount; ++i)
                rewardContainer.transform.GetChild(i).gameObject.SetActive(false);
        }

        private void UpdateSeasonEnd()
        {
            if (currentSeason != null && currentSeason.isActive)
            {
                TimeSpan time = currentSeason.endsOnDT - Brameren.TimeHelper.nowDT;
                // Past the threshold the text shows the end date; under it, a live countdown; once
                // the end has passed, "00:00:00".
                if (time.TotalHours > Constants.GameGlobals.minSeasonEndCountdownHours)
                    seasonEndsDate.text = string.Format(TextBible.instance.GetText("general_text", "RANK_SEASON_ENDS"), TextBible.instance.GetDate(currentSeason.endsOnDT));
                else if (time.TotalSeconds >= 0d)
                {
                    string timeLeft = string.Empty;

                    // For example, 1 day 2 h 3 min 4 s gives "01:02:03:04", and 5 h 6 min 7 s
                    // gives "05:06:07".
                    if (time.TotalDays > 1d)
                        timeLeft = string.Format("{0:d2}:{1:d2}:{2:d2}:{3:d2}", time.Days, time.Hours, time.Minutes, time.Seconds);
                    else
                        timeLeft = string.Format("{0:d2}:{1:d2}:{2:d2}", time.Hours, time.Minutes, time.Seconds);

                    seasonEndsDate.text = string.Format(TextBible.instance.GetText("general_text", "RANK_SEASON_ENDS"), timeLeft);
                }
                else
                    seasonEndsDate.text = "00:00:00";
            }
        }

        private void UpdateContents()
        {
            if (currentSeason != null && currentSeason.isActive)
            {
                seasonEnds.SetActive(true);
                UpdateSeasonEnd();
            }
            else
            {
                seasonEnds.SetActive(false);

                // With no last season either, TeaseRankSeason blanks the text and hides every row,
                // and the return skips reward parsing.
                Constants.RankSeason lastSeason = Constants.GetLastSeason();
                displaySeason = lastSeason;

                if (displaySeason == null)
                {
                    TeaseRankSeason();
                    return;
                }
            }

            seasonTitle.text = displaySeason.title;
            seasonDescription.text = displaySeason.description;

            bool firstReward = false;

            // Each entry reads "rank:type:qty", where type is "cash", "gold" or a commodity id;
            // "10:gold:50" gives rank 10, gold, quantity 50. Rows past the entry count are hidden,
            // and entries past the row count are ignored.
            string[] commaSep = displaySeason.rewards.Split(',');
            for (int i = 0; i < rewardContainer.transform.childCount; ++i)
            {
                RankSeasonReward reward = rewardContainer.transform.GetChild(i).GetComponent<RankSeasonReward>();
                if (i < commaSep.Length)
                {
                    reward.gameObject.SetActive(true);

                    string[] colonSep = commaSep[i].Split(':');
                    int rank = int.Parse(colonSep[0]);
                    int qty = int.Parse(colonSep[2]);

                    // Only the first entry, in order, whose rank is at least the player's
                    // DisplayRank is marked. With DisplayRank 7 and ranks 1, 5, 10, 20, only the
                    // rank-10 row is achieved.
                    bool achieved = !firstReward && PlayerProfile.instance.DisplayRank <= rank;

                    if (achieved)
                    {
                        myReward = reward;
                        firstReward = true;
                        resetScroll = false;
                    }

                    if (colonSep[1] == "cash")
                        reward.ConfigureCashReward(rank, qty, achieved);
                    else if (colonSep[1] == "gold")
                        reward.ConfigureGoldReward(rank, qty, achieved);
                    else
                        reward.ConfigureProductReward(rank, Constants.FetchCommodity(colonSep[1]), qty, achieved);
                }
                else
                    reward.gameObject.SetActive(false);
            }

            commaSep = displaySeason.elitePromos.Split(',');
            // Elite slots beyond the promo entries are left as they were configured before.
            for (int i = 0; i < eliteRewards.Length; i++)
            {
                if (i < commaSep.Length)
                    eliteRewards[i].Configure(commaSep[i]);
            }
        }

        public void ShowSeasonScoring()
        {
            animator.SetBool("showScoring", true);
            // The completion callback lowers the same animator flag that was just raised.
            seasonScoring.Show(false, delegate () { animator.SetBool("showScoring", false); });
        }

        // This method returns whether or not to intercept the back button
        public override bool OnBackButtonPressed()
        {
            // The scoring panel is hidden every time, but the press is intercepted only when the
            // showScoring flag was set.
            seasonScoring.Hide();
            if (animator.GetBool("showScoring"))
            {
                animator.SetBool("showScoring", false);
                return true;
            }

            return false;
        }

        void Update()
        {
            if (myReward != null)
            {
                float rewardPos = myReward.GetComponent<RectTransform>().anchoredPosition.y;

                float maxHeight = rewardContainer.GetComponent<RectTransform>().rect.height;
                float scrollViewHeight = contentScroll.GetComponent<RectTransform>().rect.height;

                float scrollHeight = maxHeight - scrollViewHeight;

                // Example: container 2000, view 500, so scrollHeight is 1500. A reward at y = -900
                // gives 900 - 250 = 650 and a target of 1 - 650/1500 ≈ 0.567. The clamp keeps the
                // target within 0 to 1.
                float relativeHeight = -rewardPos - scrollViewHeight / 2f;
                float targetScroll = 1f - Mathf.Clamp01(relativeHeight / scrollHeight);

                // Moves a fraction 10×deltaTime of the remaining gap each frame, so the scroll
                // only approaches the target and stops tracking within 0.001 of it.
                contentScroll.verticalNormalizedPosition = Mathf.Lerp(contentScroll.verticalNormalizedPosition, targetScroll, 10f * Time.deltaTime);
                if (Mathf.Abs(targetScroll - contentScroll.verticalNormalizedPosition) <= 0.001f)
                    myReward = null;
            }
            else if (resetScroll)
            {
                contentScroll.verticalNormalizedPosition = Mathf.Lerp(contentScroll.verticalNormalizedPosition, 1f, 10f * Time.deltaTime);
                // Lerp only approaches 1, so the reset ends once within 0.001 of the top.
                if (Mathf.Abs(1f - contentScroll.verticalNormalizedPosition) <= 0.001f)
                    resetScroll = false;
            }

            if (currentSeason != null && currentSeason.isActive)
            {
                endsOnUpdate -= Time.deltaTime;
                if (endsOnUpdate <= 0f)
                {
                    // Adding 1 rather than setting 1 carries over the overshoot, keeping refreshes
                    // on a steady once-per-second beat.
                    endsOnUpdate += 1f;
                    UpdateSeasonEnd();
                }
            }
        }
    }
}
