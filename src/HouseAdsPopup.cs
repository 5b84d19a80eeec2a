/*
 * Presents one house ad as a modal. Init picks the action button and its label from the first key
 * found in the ad's actions, checked in the order url, screen, gacha, custom. It loads the ad
 * image from the remote houseads folder unless a custom message replaces it. OnAction marks the ad
 * opened and either raises a Director event for a screen name or opens a URL, then closes the
 * popup. The gacha path configures the purchase overlay with one of three fixed sales groups and
 * tokens. Closing marks the ad seen and runs the closure callback once.
 */
using UnityEngine;
using UnityEngine.UI;
using System;
using System.Collections;
using System.Collections.Generic;
using DALBEVEL;

public class HouseAdsPopup : ModalDialog
{
	public Text Text;
	public HouseAdDefinition houseAdDefinition;
	public Image houseAdImage;
	
	//Control buttons
	public Button GachaButton;
	public Button ActionButton;
	public Button CloseButton;
	
	//Purchase Panel
	public Purchase purchaseOverlay;
	public Text selectedTitle;
	public Text selectedAbout;
	public Text selectedPrice;
	public Button purchaseButton;
	
	public Text Message;
	public Text ActionText;
	public Text GachaPriceText;
	
	private Action _onClosure;
	
	public void Show(ModalType type, string title, string m, Action onClosure=null)
	{
		ModalParams p = new ModalParams();
		p.Type = type;
		p.Title = title;
		base.Show(p);
		
		_onClosure = onClosure;
		
		Init();
	}
	
	public void OnClosed()
	{
		houseAdDefinition.MarkAsSeen();

		gameObject.SetActive(false);

		if (_onClosure != null)
		{
			_onClosure();
			// Cleared after the call so that a second close does not run it again.
			_onClosure = null;
		}
	}
	
	public void Init()
	{
		bool skipImage = false;
		
		Message.gameObject.SetActive(false);
		ActionButton.gameObject.SetActive(true);
		GachaButton.gameObject.SetActive(false);
		
		if (houseAdDefinition.actions.ContainsKey("url"))
		{
			ActionText.text = TextBible.instance.GetText("houseads_text", "URL_ACTION");
		}
		else if (houseAdDefinition.actions.ContainsKey("screen"))
		{
			ActionText.text = TextBible.instance.GetText("houseads_text", "SCREEN_ACTION");
		}
		else if (houseAdDefinition.actions.ContainsKey("gacha"))
		{
			ActionButton.gameObject.SetActive(false);
			GachaButton.gameObject.SetActive(true);
		}
		else if (houseAdDefinition.actions.ContainsKey("custom"))
		{
			Message.text = houseAdDefinition.actions["custom"];
			Message.gameObject.SetActive(true);
			ActionText.text = TextBible.instance.GetText("houseads_text", "GOT_IT_ACTION");
			// A custom ad shows its text in Message instead of an image.
			skipImage = true;
		}
		else
		{
			ActionText.text = TextBible.instance.GetText("houseads_text", "GOT_IT_ACTION");
		}
		
		if (!skipImage && !string.IsNullOrEmpty(houseAdDefinition.imageUrl))
		{
			StartCoroutine(LoadImageFromUrl(houseAdDefinition.imageUrl));
		}
	}
	
	public void SelectGacha(int index)
	{
		// The tier comes from the action value, not from the parameter: 0 is bronze, 1 is silver
		// and 2 is gold, matching the arrays below.
		index = int.Parse(houseAdDefinition.actions["gacha"]);
		
		Constants.SalesGroup[] salesGroup = new Constants.SalesGroup[3];
		Constants.GachaToken[] gachaToken = new Constants.GachaToken[3];
		salesGroup[0] = Constants.GachaStore["sg_bronze_1"];
		salesGroup[1] = Constants.GachaStore["sg_silver_1"];
		salesGroup[2] = Constants.GachaStore["sg_gold_1"];
		gachaToken[0] = Constants.GachaTokens[0];
		gachaToken[1] = Constants.GachaTokens[1];
		gachaToken[2] = Constants.GachaTokens[2];
		
		purchaseOverlay.salesGroup = salesGroup[index];
		purchaseOverlay.commodity = gachaToken[index];
		
		purchaseOverlay.isBlackMarket = false;
		AttemptPurchase();
		// The popup closes right after the overlay has been configured and shown.
		OnClosed();
	}
	
	public void CancelGacha()
	{
		purchaseOverlay.gameObject.SetActive(false);
	}
	
	public void AttemptPurchase()
	{
		purchaseOverlay.gameObject.SetActive(true);
		purchaseOverlay.Configure(new Purchase.OnPurchaseComplete(OnPurchaseComplete), OnPurchaseShown, OnPurchaseHidden, null);
	}
	
	public void OnPurchaseComplete(bool cancelled)
	{
		purchaseOverlay.HidePurchase();
	}
	
	void OnPurchaseShown()
	{
	}
	
	void OnPurchaseHidden()
	{
		purchaseOverlay.gameObject.SetActive(false);
	}
	
	public void OnAction()
	{
		houseAdDefinition.MarkAsOpened();
		
		// Only the first enumerated action is handled, because the loop always closes and breaks
		// after one entry. Keys other than screen or url only close the popup.
		foreach (KeyValuePair<string, string> kvp in houseAdDefinition.actions)
		{
			switch (kvp.Key)
			{
				case "screen":
					DALBEVEL.Director.instance.OnEvent(GetNoteableEvent(kvp.Value));
					break;
					
				case "url":
					MetaAnalytics.OnOpenURL(kvp.Value);
					Application.OpenURL(kvp.Value);
					break;
			}
			
			OnClosed();
			break;
		}
	}
	
	private static Noteable GetNoteableEvent(string screen)
	{
		switch(screen)
		{
			case "blackmarket":
				return Noteable.EnterBlackMarket;
			case "riflestore":
				return Noteable.EnterRifleStore;
			case "bagstore":
				return Noteable.EnterBagStore;
			case "maskstore":
				return Noteable.EnterMaskStore;
			case "thief":
				return Noteable.SelectedThiefRole;
			case "sniper":
				return Noteable.SelectedSniperRole;
		}
		
		// Unknown screen names map to Noteable.Nothing.
		return Noteable.Nothing;
	}
	
	IEnumerator LoadImageFromUrl(string url)
	{
		// The image is hidden until the download succeeds, so a failed load leaves no image
		// showing.
		houseAdImage.gameObject.SetActive(false);
		Texture2D tex = null;
		
		if (tex == null)
		{
			// The stored imageUrl is relative; it is prefixed with houseads/ and resolved through
			// BuildVersion.
			url = BuildVersion.GetCloudFrontPath("houseads/" + url);
			WWW www = new WWW(url);
			yield return www;
			tex = www.texture;
		}
		
		if (tex == null)
			yield break;
		
		// The pivot is at the bottom-left corner with 100 pixels per unit, and the image is then
		// sized to the texture's pixel dimensions with its aspect kept.
		Sprite s = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0, 0), 100.0f);
		
		houseAdImage.sprite = s;
		houseAdImage.rectTransform.sizeDelta = new Vector2(tex.width, tex.height);
		houseAdImage.preserveAspect = true;
		houseAdImage.gameObject.SetActive(true);
	}
}
