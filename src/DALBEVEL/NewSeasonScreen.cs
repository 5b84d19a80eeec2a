/*
 * Fills the new-season screen from a season message. It looks up the season by ID for its title
 * and end date, and shows the starting rank. It then updates the nav bar rank, deletes the message
 * from the player profile and tells the tutorial, if one is running, that the season start was
 * shown.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace DALBEVEL
{
    public class NewSeasonScreen : MonoBehaviour
    {
        public Text startingRank;
        public Text seasonEndsOn;
        public Text seasonTitle;

        public SeasonScoring seasonScoring;

        public static string GetText(string key)
        {
            return TextBible.instance.GetText("general_text", key);
        }

        public void Setup(SeasonMessage sm)
        {
            Constants.RankSeason s = Constants.GetSeason(sm.seasonID);
            startingRank.text = sm.seasonDisplayRank;
            seasonEndsOn.text = TextBible.instance.GetDate(s.endsOnDT);
            seasonTitle.text = s.title;
            Core.instance._navBars.UpdateRank(sm.customers);
            // Removes the message from the profile only after every field it supplies has been
            // copied onto the screen.
            PlayerProfile.instance.DeleteMessage(sm, null);

            if (Tutorial.TutorialManager.instance != null)
            {
                Tutorial.TutorialManager.instance.OnTutorialEvent(Tutorial.TutorialEvent.SHOW_SEASON_START);
            }            
        }

        public void ShowScoring()
        {
            seasonScoring.Show(false, null);
        }
    }
} // namespace FE
