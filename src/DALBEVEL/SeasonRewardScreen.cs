/*
 * Fills the end-of-season summary from a SeasonMessage. It shows either the elite rank or the
 * normal display rank, the formatted total customer count and the next season's start date, and it
 * offers a claim button when the message carries items or a continue button when it does not. The
 * message is deleted from the profile as soon as it has been displayed. Claiming only raises the
 * Inbox event on the Director.
 */
using UnityEngine;
using UnityEngine.UI;

namespace DALBEVEL
{
public class SeasonRewardScreen : MonoBehaviour
{
    public GameObject finalRankGroup;
    public GameObject finalEliteRankGroup;
    public Text finalRank;
    public Text finalEliteRank;
    public Text nextSeasonStart;
    public Text seasonTitle;
    public Text totalCustomers;

    public GameObject continueButton;
    public GameObject claimButton;

    public static string GetText(string key)
    {
        return TextBible.instance.GetText("general_text", key);
    }

    public void Setup(SeasonMessage sm)
    {
        Constants.RankSeason season = Constants.GetSeason(sm.seasonID);

        this.seasonTitle.text = season.title;
        // The value "-1" for seasonEliteRank selects the normal rank group; any other value is
        // shown as the elite rank.
        if (sm.seasonEliteRank != "-1")
        {
            this.finalRankGroup.SetActive(false);
            this.finalEliteRankGroup.SetActive(true);
            this.finalEliteRank.text = sm.seasonEliteRank;
        }
        else
        {
            this.finalRankGroup.SetActive(true);
            this.finalEliteRankGroup.SetActive(false);
            this.finalRank.text = sm.seasonDisplayRank;
        }

        this.totalCustomers.text = string.Format(SeasonRewardScreen.GetText("RANK_SEASON_TOTAL_CUSTOMERS"), Constants.FormatCurrency(sm.customers));

        Constants.RankSeason nextSeason = Constants.GetNextSeason();

        // When there is no next season, a warning is logged and the start-date text is left as it
        // was.
        if (nextSeason != null)
        {
            this.nextSeasonStart.text = TextBible.instance.GetDate(nextSeason.startsOnDT);
        }
        else
        {
            UnityEngine.Debug.LogWarning("Next season not found");
        }

        // Exactly one of the two buttons is active, depending on whether the message holds any
        // items.
        continueButton.SetActive(sm.RawItemList.Count == 0);
        claimButton.SetActive(sm.RawItemList.Count > 0);

        // The message is deleted during setup with no callback, so showing this screen consumes
        // it.
        PlayerProfile.instance.DeleteMessage(sm, null);
    }

    public void ClaimRewards()
    {
        Director.instance.OnEvent(Noteable.Inbox);
    }
}
}
