/*
 * Shows how many customers each round outcome gains or loses, on separate thief and sniper views.
 * Show picks the view, sets the animator's "show" flag, fills the texts from Constants.GameGlobals
 * and stores the callback. Hide clears that flag, and OnHidden invokes the stored callback. Switch
 * fires the animator's "switch" trigger, and OnSwitch swaps which of the two views is active.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace DALBEVEL
{
public class SeasonScoring : MonoBehaviour
{
    public GameObject sniperScoring;
    public GameObject thiefScoring;
    public Animator mainAnimator;

    [Header("Customer numbers: worst to best")]
    public Text[] thiefCustomerNumbers;
    public Text[] sniperCustomerNumbers;

    /// <summary>
    /// Replaced on every Show; OnHidden invokes whichever callback was stored last.
    /// </summary>
    private System.Action OnDone;

    public bool isShowing()
    {
        return mainAnimator.GetBool("show");
    }

    public void Show(bool thiefView, System.Action onDone)
    {
        sniperScoring.SetActive(!thiefView);
        thiefScoring.SetActive(thiefView);

        mainAnimator.SetBool("show", true);
        // Clearing any pending "switch" trigger keeps a leftover Switch from flipping the view
        // right after it opens or closes.
        mainAnimator.ResetTrigger("switch");

        InitialiseScoring();

        OnDone = onDone;
    }

    public void Hide()
    {
        mainAnimator.SetBool("show", false);
        mainAnimator.ResetTrigger("switch");
    }

    public void OnHidden()
    {
        if (OnDone != null)
            OnDone.Invoke();
    }

    public void Switch()
    {
        mainAnimator.SetTrigger("switch");
    }

    public void OnSwitch()
    {
        sniperScoring.SetActive(thiefScoring.activeSelf);
        thiefScoring.SetActive(!thiefScoring.activeSelf);
    }

    private void InitialiseScoring()
    {
        // Thief slots in order: 0 is the loss when contained, negated so it displays as negative;
        // 1 is the escape gain; 2 is the escape gain plus the all-escaped bonus. Example: with a
        // loss of 10 and gains of 5 and 3, they read "-10", "+5" and "+8".
        SetCustomerText(thiefCustomerNumbers, 0, -Constants.GameGlobals.customerLossContainedThief);
        SetCustomerText(thiefCustomerNumbers, 1, Constants.GameGlobals.customerGainEscapedThief);
        SetCustomerText(thiefCustomerNumbers, 2, Constants.GameGlobals.customerGainEscapedThief + Constants.GameGlobals.customerGainAllEscapedThief);
        var values = Constants.GameGlobals.customerGainThiefContainment;
        // Taking the minimum means extra text slots are left untouched and extra values are
        // ignored.
        var count = Mathf.Min(sniperCustomerNumbers.Length, values.Length);
        for (var i = 0; i < count; ++i)
        {
            SetCustomerText(sniperCustomerNumbers, i, values[i]);
        }
    }

    private void SetCustomerText(Text[] array, int index, int value)
    {
        // Slots past the end of the array, or slots left empty, are skipped without error.
        if (index >= array.Length)
            return;

        Text text = array[index];
        if (null == text)
            return;

        // Positive values get a "+" sign, negative values already carry "-", and zero shows as
        // "0".
        if (0 < value)
        {
            text.text = "+" + value;
        }
        else
        {
            text.text = value.ToString();
        }
    }
}
}
