/*
 * Runs the emote wheel: each press toggles it open or closed, and if a HUDEmoteButton is hovered
 * at that moment, it fires that emote and closes the wheel. The OPEN_CHAT emote opens the
 * on-screen keyboard instead of showing an emote. All input is ignored while a tutorial screen
 * runs.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using TouchScreenKeyboard = UnityEngine.TouchScreenKeyboard; 

internal class HUDEmotes : MonoBehaviour, IEventSystemHandler, IPointerDownHandler, IPointerUpHandler
{
    public Animator             mainAnimator            = null;
    public UISpotEffectOnCue    onSelectSpot            = null;
    public UISpotEffectOnCue    onActivateSpot          = null;
    
    private HUDEmoteButton      _selectedEmote          = null;
    /// <summary>
    /// Mirrors the animator's expand flag, so that OnEnable restores the wheel to the same state.
    /// </summary>
    private bool                open                    = false;

    public HUDEmoteButton selectedEmote {
        get { return _selectedEmote; }
    }

    void OnEnable()
    {
        mainAnimator.SetBool("expand", open);
    }

    public void OnPointerUp(PointerEventData eventData)
    {
        if (Tutorial.TutorialScreen.IsRunningScreen()) return;
        // Acts only once the expand animation has reached its idle state; releasing with nothing
        // hovered clears the selected flag.
        if(mainAnimator.GetCurrentAnimatorStateInfo(0).IsName("emote_p_expand_idle") == false)     return;

        if(_selectedEmote == null)
        {
            mainAnimator.SetBool("selected", false);
        }
    }
    
    public void OnPointerDown(PointerEventData eventData)
    {
        if (Tutorial.TutorialScreen.IsRunningScreen()) return;

        // The toggle happens before the selection check, and the wheel is forced closed below when
        // an emote fires.
        open = !open;
        mainAnimator.SetBool("expand", open);

        if (_selectedEmote != null)
        {
            if (onActivateSpot != null) onActivateSpot.Cue();
            mainAnimator.SetBool("selected", true);
            _selectedEmote.OnPressed();
            if(_selectedEmote.emote == (int) Constants.Emote.OPEN_CHAT)
            {
                TouchScreenKeyboard.Open("", UnityEngine.TouchScreenKeyboardType.Default);
            }
            else
            {
                Emote.Show(_selectedEmote.emote);
            }

            open = false;
            mainAnimator.SetBool("expand", false);
        }

        if (onSelectSpot != null) onSelectSpot.Cue();
    }

    public void SelectEmote(HUDEmoteButton emote)
    {
        _selectedEmote = emote;
    }
}
