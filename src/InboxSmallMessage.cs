/*
 * Displays one inbox message row with its local time, sender, text, reward panels and a background
 * colour that depends on whether the message has rewards. Selecting the row reports it to the
 * callback given in Init. Claiming shows a status modal, sends the claim request, and on reply
 * dismisses the modal, refreshes the currency bar and plays a celebration for celebrationDelay
 * seconds. It then calls the done callback and destroys the row. isCelebrating is true from the
 * claim until just before that callback, and InboxScreen reads it to hold back rebuilds.
 */
using UnityEngine;
using System.Collections;
using UnityEngine.UI;
using System.Collections.Generic;
using System;
using Brameren;

using DALBEVEL;


public class InboxSmallMessage : MonoBehaviour
{
	public delegate void OnSelected(InboxSmallMessage message);
	public Text TimeStamp;
	public Text FromText;
	public Text SnippetText;
	public Image Background;
	public Button selectionButton;
	public GameObject selected;
	public GameObject RewardLayout;
	public RewardPanel RewardPanelPrefab;
	public GameObject celebration;

	private OnSelected onSelected;

	public float celebrationDelay = 2f;

	public Color Reward = Color.blue;
	public Color Unread = new Color(0.7f ,0.9f, 0.7f);

	public InboxMessage message { get; private set; }
	public bool isCelebrating { get; private set; }

	string GetText(string key)
	{
		return TextBible.instance.GetText("inbox_text", key);
	}

	public void Init(InboxMessage m, bool isSelected, OnSelected s)
	{
		message = m;
		onSelected = s;

		gameObject.SetActive(true);
		selected.SetActive(isSelected);

		bool hasRewards = false;

		// The message timestamp is in Unix time and is shown converted to local time.
		TimeStamp.text = Brameren.TimeHelper.UnixTimeStampToLocalTime(message.Timestamp).ToString();

		FromText.text = string.Format(GetText("FROM"), message.From);
		SnippetText.text = message.Text;

		// The background colour follows whether RawItemList has entries, even if every entry is
		// later skipped in SetupRewards.
		if(null != message.RawItemList && message.RawItemList.Count > 0)
		{
			SetupRewards(message.RawItemList);
			hasRewards = true;
		}
		if(hasRewards)
			Background.color = Reward;
		else
			Background.color = Unread;
		
		if(!hasRewards)
			CleanRewards();

		if(message.Category == "tut")
		{
			// Tutorial-category rows get this fixed GameObject name.
			this.gameObject.name = "tutorialReward";
		}
	}

	void CleanRewards()
	{
		foreach(Transform r in RewardLayout.transform)
		{
			Destroy(r.gameObject);
		}
		// Destroy is deferred to the end of the frame, so the children are also detached to leave
		// the layout empty at once.
		RewardLayout.transform.DetachChildren();
	}

	void SetupRewards(Dictionary<string, int> rewards)
	{
		CleanRewards();

		foreach(var item in rewards)
		{
			// Reward keys containing "title_" get no panel.
			if(!item.Key.Contains("title_")) //not supporting titles yet
			{
				RewardPanel reward = Instantiate(RewardPanelPrefab);
				reward.transform.SetParent(RewardLayout.transform, false);
				reward.Setup(item.Key, item.Value);
			}
		}
	}

	/// <summary>
	/// Only a true selection notifies the callback; false just removes the highlight.
	/// </summary>
	public void OnSelect(bool s)
	{
		if(s)
		{
			if(null != onSelected)
			{
				onSelected(this);
			}
		}
		selected.SetActive(s);
	}

	public void OnDelete()
	{
		selectionButton.interactable = false;
		PlayerProfile.instance.DeleteMessage(message, null);
	}

	public void OnClick()
	{
		OnSelect(true);
	}

	public void OnClaim(InboxScreen.DoneCelebrating onDoneCelebrating)
	{
		// The row cannot be selected again once a claim has started.
		selectionButton.interactable = false;
		isCelebrating = true;
		
		DALBEVEL.ModalParams modalParams = new DALBEVEL.ModalParams();
		modalParams.Type = DALBEVEL.ModalType.Status;
		modalParams.Features = DALBEVEL.ModalFeature.Spinner | DALBEVEL.ModalFeature.TitlePleaseWait;
		modalParams.Message = TextBible.instance.GetText("general_text", "COMMUNICATING");
		int modal;
		DALBEVEL.Core.instance.ShowSmallModal(out modal, modalParams);

		PlayerProfile.instance.ClaimItems(message, (string err, Dictionary<string, ParseNode> response) =>
		{				
			// The modal is dismissed and the celebration played whatever err holds.
			DALBEVEL.Core.instance.DismissSmallModal(ref modal);	
			DALBEVEL.Core.instance._navBars.UpdateCurrency(true);		
			StartCoroutine(ShowCelebration(onDoneCelebrating));
		});
	}

	IEnumerator ShowCelebration(InboxScreen.DoneCelebrating onDoneCelebrating)
	{
		celebration.SetActive(true);
		yield return new WaitForSeconds(celebrationDelay);

		isCelebrating = false;

		if(null != onDoneCelebrating)
		{
			onDoneCelebrating(this);
		}

		// The row destroys itself after the callback; InboxScreen's rebuild at that point has
		// already replaced it.
		Destroy(gameObject);
	}
}
