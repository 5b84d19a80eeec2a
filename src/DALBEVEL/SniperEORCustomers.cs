/*
 * Animates the end-of-round customer count as stamps filling a rank bar, moving across rank
 * thresholds one rank at a time. ShowCustomers resets the running total and starts DoStamping.
 * DoStamping works out how many stamps the current rank spans, how many are already filled and how
 * much of the round's change fits. Whatever does not fit is carried into a recursive DoStamping
 * call once the group finishes, together with a rank-up or rank-down animation. The progress
 * callback adds each stamped change to customerCount and refreshes the total. In the top tier, a
 * leaderboard of elite players and a fixed five-stamp bar replace the rank bar.
 */
using UnityEngine;
using UnityEngine.UI;

namespace DALBEVEL
{
    public class SniperEORCustomers : MonoBehaviour
    {
        public Animator rankAnimator;
        public Animator noRankLossAnimator;
        public Text noRankLossReason;
        public Text rankText;
        public Image rankBar;
        public GameObject rankIcon;
        public Text seasonTitle;
        public GameObject leaderboards;
        public RankSeasonLeaderboardEntry[] leaderboardEntries;
        public EORCustomerGroup[] customerGroups;
        public EORCustomerStamp stamp;
        public Button infoButton;
        public Text totalCustomers;
        private int customerCount;
        /// <summary>
        /// Rank shown on screen; 1 means the top tier, where the leaderboard replaces the rank bar.
        /// </summary>
        private int displayRank;
        public Animator levelUpAnimator;

        /// <summary>
        /// Enables the first group with at least num customer slots and disables all the others;
        /// returns null if no group is large enough.
        /// </summary>
        private EORCustomerGroup SelectCustomerGroup(int num)
        {
            EORCustomerGroup customerGroup = null;
            for (int i = 0; i < customerGroups.Length; i++)
            {
                var c = customerGroups[i];
                if (customerGroup != null || c.customers.Length < num)
                {
                    c.gameObject.SetActive(false);
                }
                else
                {
                    customerGroup = c;
                    c.gameObject.SetActive(true);
                }
            }
            return customerGroup;
        }

        public void DoStamping(RoundResolution.RoundData roundData, int dataCustomers, int dataCustomerChange, int indexOffset, int startingDisplayRank)
        {
            // Example: if the rank index for 12 customers has a threshold of 10 and the next one
            // is 15, then stampCount is 5 and stampsUsed is 2. A change of +5 stamps min(3, 5) = 3
            // and leaves a remainder of 2 for the next rank. A change of -4 removes min(2, 4) = 2
            // and leaves 2 to take from the rank below.
            int initialCustomers = dataCustomers;
            int initialRankIndex = Constants.ComputePlayerRankIndex(initialCustomers) + indexOffset;
            int displayRank = Constants.ComputePlayerRankForDisplay(initialCustomers);
            int customersForRank = Constants.GetCustomersForRank(initialRankIndex);
            int nextCustomersForRank = Constants.GetCustomersForRank(initialRankIndex + 1);
            int stampCount = nextCustomersForRank - customersForRank;
            // An indexOffset of -1 steps to the rank below the one the count maps to, and that
            // rank's bar starts full when stepping down.
            int stampsUsed = indexOffset >= 0 ? (initialCustomers - customersForRank) : stampCount;
            int changeCount = Mathf.Abs(dataCustomerChange);
            int remainder = 0;
            bool didGain = dataCustomerChange > 0;
            if (didGain)
            {
                changeCount = Mathf.Min(stampCount - stampsUsed, changeCount);
                remainder = dataCustomerChange - changeCount;
            }
            else
            {
                changeCount = Mathf.Min(stampsUsed, changeCount);
                remainder = -dataCustomerChange - changeCount;
            }

            // Only the first call (startingDisplayRank 0) takes the rank computed from the count;
            // recursive calls keep the rank already shown.
            if (startingDisplayRank == 0)
            {
                this.displayRank = displayRank;
            }
            else
            {
                this.displayRank = startingDisplayRank;
            }

            bool isFirst = this.displayRank == 1;
            if (isFirst)  // hide ranks if in top tier
            {
                rankBar.gameObject.SetActive(false);
                rankText.gameObject.SetActive(false);
                rankIcon.gameObject.SetActive(false);
                leaderboards.SetActive(true);
                // The top tier has no next threshold to fill, so it uses a fixed five-stamp bar
                // that starts empty on a gain and full on a loss. The whole change is stamped with
                // no carry-over.
                stampCount = 5;
                stampsUsed = didGain ? 0 : 5;
                changeCount = Mathf.Abs(dataCustomerChange);
                remainder = 0;

                // populate the leaderboards
                for (int i = 0, end = leaderboardEntries.Length; i < end; i++)
                {
                    if (i < roundData.eliteRanks.Count)
                    {
                        var rank = roundData.eliteRanks[i];
                        int score = rank.score;
                        if (rank.playerID.ToString() == PlayerProfile.instance.publicID)
                        {
                            // player rank entry score is the number that will come in when we fetch the user's data later
                            // but we want it displayed immediately ahead of time in anticipation
                            score = roundData.initialCustomers + roundData.customerChange;
                        }
                        // An elite player without a fetched profile still gets a row, with an
                        // empty profile. The position shown is eliteTableOffset plus the one-based
                        // row index.
                        if (roundData.eliteUsers.ContainsKey(rank.playerID))
                        {
                            var profile = roundData.eliteUsers[rank.playerID];
                            leaderboardEntries[i].Configure(profile, score, roundData.eliteTableOffset + (i + 1));
                        }
                        else
                        {
                            var placeholderProfile = new PlayerPublicProfile();
                            leaderboardEntries[i].Configure(placeholderProfile, score, roundData.eliteTableOffset + (i + 1));
                        }
                    }
                    else
                    {
                        // Rows beyond the number of elite ranks are disabled.
                        leaderboardEntries[i].Disable();
                    }
                }
            }
            else
            {
                rankBar.gameObject.SetActive(true);
                rankText.gameObject.SetActive(true);
                rankIcon.gameObject.SetActive(true);
                leaderboards.SetActive(false);
                rankText.text = string.Format(TextBible.instance.GetText("general_text", "RANK_SHORTEST"), this.displayRank);
            }

            var customerGroup = SelectCustomerGroup(stampCount + (didGain ? 0 : -1));
            // Also true when a gain fills the bar exactly with nothing left over. Example: 12
            // customers +3 gives 2 + 3 = 5 stamps, so it moves up a rank with a zero-change
            // recursive call at 15.
            bool filled = dataCustomerChange > 0 && (remainder == 0 && stampCount == (stampsUsed + changeCount));
            customerGroup.StampGroup(stampCount, stampsUsed, changeCount, stamp, didGain, () =>
                {
                    // The info button becomes usable only on a step with no remainder left.
                    infoButton.interactable = remainder == 0;
                    if (remainder > 0 || filled)
                    {
                        if (didGain)
                        {
                            DoStamping(roundData, initialCustomers + changeCount, remainder, 0, this.displayRank);
                            ShowRankUp();
                        }
                        else if (initialRankIndex > 1)
                        {
                            DoStamping(roundData, initialCustomers - changeCount, -remainder, -1, this.displayRank);
                            ShowRankDown();
                        }
                    }
                    else
                    {
                        // When the round's loss was waived, the reason text depends on where the
                        // round ended: at the rank-1 threshold, at the last rank's threshold, or
                        // anywhere else.
                        if (roundData.noRankLoss)
                        {
                            noRankLossAnimator.SetBool("show", true);
                            int roundEndCustomers = roundData.initialCustomers + roundData.customerChange;
                            if (roundEndCustomers == Constants.GetCustomersForRank(1))
                            {
                                noRankLossReason.text = TextBible.instance.GetText("eor_text", "no_rank_loss_reason_bottom");
                            }
                            else if (roundEndCustomers == Constants.GetCustomersForRank(Constants.PlayerRanks.Count - 1))
                            {
                                noRankLossReason.text = TextBible.instance.GetText("eor_text", "no_rank_loss_reason_epic");
                            }
                            else
                            {
                                noRankLossReason.text = TextBible.instance.GetText("eor_text", "no_rank_loss_reason_participation");
                            }
                        }
                    }
                },
            (int change) =>
            {
                // Each stamp step moves both the bar position and the running total shown through
                // UpdateCustomerCount.
                stampsUsed += change;
                customerCount += change;
                UpdateCustomerCount(customerCount);
            });
        }

        public void UpdateCustomerCount(int count)
        {
            totalCustomers.text = string.Format(TextBible.instance.GetText("general_text", "RANK_SEASON_TOTAL_CUSTOMERS"), Constants.FormatCurrency(count));
        }

        /// <summary>
        /// The season title prefers the current season and falls back to the last one. The running
        /// total starts from the round's initial customers, and stamping then adds the change.
        /// SendMessage calls CueWithName on the components of this GameObject.
        /// </summary>
        public void ShowCustomers(RoundResolution.RoundData roundData)
        {
            infoButton.interactable = false;
            string seasonTitle = string.Empty;
            if (Constants.GetCurrentSeason() != null)
            {
                seasonTitle = Constants.GetCurrentSeason().title;
            }
            else if (Constants.GetLastSeason() != null)
            {
                seasonTitle = Constants.GetLastSeason().title;
            }
            this.seasonTitle.text = seasonTitle;
            customerCount = roundData.initialCustomers;
            UpdateCustomerCount(customerCount);
            stamp.ResetStamping();
            SendMessage("CueWithName", "show");
            DoStamping(roundData, roundData.initialCustomers, roundData.customerChange, 0, 0);
        }

        /// <summary>
        /// Moves the shown rank by one and refreshes its text. The nav bar rank is recomputed from
        /// the profile's customer total, not from the shown rank.
        /// </summary>
        private void IncrementRank()
        {
            displayRank += 1;
            rankText.text = string.Format(TextBible.instance.GetText("general_text", "RANK_SHORTEST"), this.displayRank);
            Core.instance._navBars.UpdateRank(PlayerProfile.instance.customers);
        }

        private void DecrementRank()
        {
            displayRank -= 1;
            rankText.text = string.Format(TextBible.instance.GetText("general_text", "RANK_SHORTEST"), this.displayRank);
            Core.instance._navBars.UpdateRank(PlayerProfile.instance.customers);
        }

        internal void ShowRankUp()
        {
            rankAnimator.SetTrigger("rankup");
            SendMessage("CueWithName", "rankUp");
            // levelUpAnimator is optional.
            if(levelUpAnimator!=null)
            {
                levelUpAnimator.SetTrigger("forceShow");
            }
        }

        internal void ShowRankDown()
        {
            rankAnimator.SetTrigger("rankdown");
            SendMessage("CueWithName", "rankDown");
        }

        public void StartStamping()
        {
            stamp.StartStamping();
        }

        void Update ()
        {
        }
    }
}
