/*
 * Fills a friend card from a public profile with the name, an optional title, an inverted rank
 * number and the level.
 */
using UnityEngine;
using UnityEngine.UI;

public class FriendCard : MonoBehaviour {
    public Text _name;
    public Text _title;
    public Text _rank;
    public Text _level;

    public Button MessageButton;

    public void Setup( PlayerPublicProfile friend ) {
        _name.text = friend.Nickname;

        bool hasTitle = !string.IsNullOrEmpty( friend.Title );

        _title.enabled = hasTitle;
        if ( hasTitle ) {
            _title.text = friend.Title;
        }

        // For example, with 10 player ranks and Rank 3 the card shows 7.
        _rank.text = (Constants.PlayerRanks.Count - friend.Rank).ToString() ;

        // A Level of -1 shows two dashes.
        _level.text = friend.Level == -1 ? "--" : friend.Level.ToString();
    }
}
