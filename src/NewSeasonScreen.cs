/*
 * Fills the season-start panel from a SeasonMessage. It looks up the season by ID for its end date
 * and title, shows the rank text and updates the nav-bar rank. It then deletes the message from
 * the player profile and raises the season-start tutorial event when a tutorial manager exists.
 */
using UnityEngine;
using UnityEngine.UI;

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
        DALBEVEL.Core.instance._navBars.UpdateRank(sm.customers);
        
        PlayerProfile.instance.DeleteMessage(sm, null);
        
        if(Tutorial.TutorialManager.instance != null)
        {
            Tutorial.TutorialManager.instance.OnTutorialEvent(Tutorial.TutorialEvent.SHOW_SEASON_START);
        }
    }
    
    public void ShowScoring()
    {
        // Opens the scoring panel on the sniper view, with no callback for when it hides.
        seasonScoring.Show(false, null);
    }
}
