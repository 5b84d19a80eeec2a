/// <summary>
/// One choice on the emote wheel. On enable it shows emoteSprites[emote], or disables its image
/// when the index is out of range. Pointer enter highlights it and makes it the HUDEmotes
/// selection; exit clears that selection only while it is still this button. OnPressed switches the
/// animator to the pressed look.
/// </summary>
internal class HUDEmoteButton : UnityEngine.MonoBehaviour, UnityEngine.EventSystems.IPointerEnterHandler, UnityEngine.EventSystems.IEventSystemHandler, UnityEngine.EventSystems.IPointerExitHandler 
{
    /// <summary>
    /// Index into emoteSprites, also compared with Constants.Emote values by HUDEmotes.
    /// </summary>
    public int          emote;
    public HUDEmotes    emotes       = null; 
    public UnityEngine.Animator     mainAnimator = null;

    protected void OnEnable()
    {
        UnityEngine.UI.Image temp = base.GetComponent<UnityEngine.UI.Image>();

        // set image
        bool isFine = false;
        if(temp != null)
        {
            UnityEngine.Sprite[] texs = GameController.assets.emoteSprites;
            if(emote >= 0 && emote < texs.Length)
            {
                temp.sprite = texs[emote];
                isFine = true;
            }
        }
        if(!isFine)   temp.enabled = false;
    }

    public void OnPointerEnter(UnityEngine.EventSystems.PointerEventData eventData)
    {
        mainAnimator.SetBool("pressed",   false);
        mainAnimator.SetBool("highlight", true);
        emotes.SelectEmote(this);
    }

    public void OnPointerExit(UnityEngine.EventSystems.PointerEventData eventData)
    {
        mainAnimator.SetBool("highlight", false);
        mainAnimator.SetBool("pressed",   false);
        if(emotes.selectedEmote == this)
            emotes.SelectEmote(null);
    }

    public void OnPressed()
    {
        mainAnimator.SetBool("pressed",   true);
        mainAnimator.SetBool("highlight", false);
    }

}
