/*
 * Shows one inbox message: its body, a reply button enabled only when both sender fields are
 * present, and a list of reward panels when the message carries items. Delete asks the player
 * profile to remove the message and closes the popup once its callback fires. Reply hands the
 * message to ReplyClicked and closes. Every close deactivates the popup and raises OnPopupClosed.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace DALBEVEL
{
  public class InboxMessagePopup : MonoBehaviour
  {
    private InboxMessage ActiveMessage;
    public Text BodyText;
    public Button DeleteButton;
    public Button ClaimButton;
    public Button CloseButton;
    public Button ReplyButton;
    public GameObject Rewards;
    public GameObject RewardLayout;
    public RewardPanel RewardPanelPrefab;

    public Action OnPopupClosed;
    public Action<InboxMessage> ReplyClicked;

    public void ShowMessage(InboxMessage message)
    {
      ActiveMessage = message;
      RefreshContent();
    }

    void RefreshContent()
    {
      // Buttons and rewards are reset before each show; with a null message the popup is not
      // activated.
      ClaimButton.interactable = false;
      Rewards.SetActive(false);

      CloseButton.interactable = true;
      DeleteButton.interactable = true;

      if (ActiveMessage != null)
      {
        ReplyButton.interactable = false;
        if (!string.IsNullOrEmpty(ActiveMessage.From) && !string.IsNullOrEmpty(ActiveMessage.FromUserID))
        {
          ReplyButton.interactable = true;
        }

        BodyText.text = ActiveMessage.Text;
        gameObject.SetActive(true);

        if (ActiveMessage.RawItemList != null && ActiveMessage.RawItemList.Count > 0)
        {
          ClaimButton.interactable = true;
          Rewards.SetActive(true);
          SetupRewards(ActiveMessage.RawItemList);
        }
      }

    }

    void SetupRewards(Dictionary<string, int> rewards)
    {

      // Old reward panels are destroyed first so that repeated shows do not pile them up. Destroy
      // is deferred, so the loop still visits each child.
      foreach (Transform g in RewardLayout.transform)
      {
        Destroy(g.gameObject);
      }

      foreach (KeyValuePair<string, int> reward in rewards)
      {
        RewardPanel panel = Instantiate(RewardPanelPrefab);
        panel.transform.SetParent(RewardLayout.transform, false);
        panel.Setup(reward.Key, reward.Value);
      }

    }

    void DisableButtons()
    {
      ClaimButton.interactable = DeleteButton.interactable = CloseButton.interactable = false;
    }

    void DeleteCallback()
    {
      Close();
    }

    public void OnDeleteClick()
    {
      PlayerProfile.instance.DeleteMessage(ActiveMessage, DeleteCallback);
      // Claim, delete and close stay disabled until the delete callback closes the popup.
      DisableButtons();
    }

    public void OnReplyClick()
    {
      if (ActiveMessage != null && ReplyClicked != null)
      {
        ReplyClicked(ActiveMessage);
      }

      Close();
    }

    public void OnCloseClick()
    {
      Close();
    }

    public void Close()
    {
      gameObject.SetActive(false);
      if (OnPopupClosed != null)
      {
        OnPopupClosed();
      }
    }
  }
}
