/*
 * Shows one incoming friend request as the sender's name and user ID, e.g. "name : 42", and can
 * lock both of its buttons.
 */
using UnityEngine;
using UnityEngine.UI;

public class FriendRequestCard : MonoBehaviour {
    public Text FromText;

    public Button AcceptButton;
    public Button IgnoreButton;

    public void DisableButtons() {
        AcceptButton.interactable = false;
        IgnoreButton.interactable = false;
    }

    public void Init( string from , int userID ) {
        FromText.text = from + " : " + userID;
    }
}
