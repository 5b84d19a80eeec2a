/*
 * Drives one challenge post-it: it shows the challenge text, a percentage and a fill dial,
 * animates progress changes, and runs the claim sequence. InitPostIt fills the panel and sets up
 * the reward. UpdatePostIt sets an animator trigger and blocks further calls until UpdateChallenge
 * or CompleteChallenge clears the updating flag. OnClick sends the claim through
 * PlayerProfile.ClaimItems while the tear animation plays. onClaimed runs only after the server
 * reply and the hidden-animation callback have both arrived, in either order. The last shown
 * progress is kept in PlayerProfile.currentStandardChallengeValue, where -1 means nothing is
 * stored.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;
using System;

public class ChallengePanel : MonoBehaviour 
{
	public RewardPanel rewardPanel;
	public Text instructions;
	public Text progress;
	public Image progressDial;
    public GameObject donesclamation;
    public GameObject claimButton;

    public Animator claimAnimator;
    public ParticleSystem completedParticle;

	/// <summary>
	/// Set only by UpdatePostIt. While it is null OnClick does nothing, so a panel set up only
	/// through InitPostIt cannot claim.
	/// </summary>
	private ChallengeMessage message = null;
    [Header("splines")]
    public LinearSpline moneySpline;
    public LinearSpline goldSpline;

    public ParticleSystem moneyParticle;
    public ParticleSystem goldParticle;

    [Header("generic effect")]
    public ParticleSystem genericParticle;

    public bool completed { get; private set; }

    /// <summary>
    /// Clears triggers left over from before the panel was disabled so they do not fire on
    /// re-enable. It also hides the claim UI and clears updating, so a panel disabled mid-animation
    /// accepts updates again.
    /// </summary>
    void OnEnable()
    {
        claimAnimator.ResetTrigger("tear");
        claimAnimator.ResetTrigger("update");
        claimAnimator.ResetTrigger("complete");
        
        claimButton.SetActive(false);
        donesclamation.SetActive(false);
        updating = false;
    }

    void OnDisable()
    {
        // Returning to idle also drops claimAnimationCompleted, so a claim reply that arrives
        // after disable is stored in claimResponseReceived instead of invoking onClaimed.
        if(null != this.claimAnimator)
        {
            this.claimAnimationCompleted = false;
            this.claimAnimator.ResetTrigger("tear");
            this.claimAnimator.Play("post_it_idle", 0);
        }

        var emissionModule = genericParticle.emission;
        emissionModule.enabled = false;
        // With "0" stored, the next RequiresUpdate for the same challenge and completed flag
        // reports a change unless the current amount is 0.
        standardProgress = "0";
        updating = false;
    }
    
    /// <summary>
    /// Supplied by InitPostIt. ClaimItemsResponse and OnPostItReadyForUpdate invoke it only after
    /// resetting the stored progress to -1.
    /// </summary>
    private Action onClaimed;

	/// <summary>
	/// Progress string that RequiresUpdate compares against. It holds the previously stored amount
	/// after InitPostIt or UpdatePostIt, and "0" after UpdateChallenge or OnDisable.
	/// </summary>
	private string standardProgress;

    /// <summary>
    /// Pairs the claim reply with the animation. OnPostItHidden sets claimAnimationCompleted, which
    /// ClaimItemsResponse checks. ClaimItemsResponse sets claimResponseReceived, which
    /// OnPostItReadyForUpdate checks.
    /// </summary>
    private bool claimAnimationCompleted = false;
    private bool claimResponseReceived = false;

    /// <summary>
    /// Reply callback passed to ClaimItems. If the animation has already finished, or there is no
    /// animator, it completes the claim now; otherwise it records the reply for
    /// OnPostItReadyForUpdate.
    /// </summary>
    public void ClaimItemsResponse(string err, Dictionary<string, Brameren.ParseNode> response)
    {
        if (null != this.onClaimed)
        {
            if (claimAnimationCompleted)
            {
                claimAnimationCompleted = false;
                // Challenge claimed: reset the profile setting. This will trigger a reload.
                PlayerProfile.instance.currentStandardChallengeValue = -1;

                this.onClaimed.Invoke();
            }
            else
            {
                claimResponseReceived = true;            
            }
        }
    }

    public void OnClick()
    {
        // Both flags are cleared first so leftovers from an earlier claim cannot complete this
        // one.
        claimAnimationCompleted = false;
        claimResponseReceived = false;

        if (message != null)
        {
            PlayerProfile.instance.ClaimItems(message, ClaimItemsResponse);
            claimButton.SetActive(false);

            //check for set in case of data-lite.
            if(null != this.claimAnimator)
            {
                this.claimAnimationCompleted = false;
                var animatedHasCash = hasCash;
                var animatedHasGold = hasGold;
                claimAnimator.SetBool("Gold", animatedHasGold);
                claimAnimator.SetBool("Cash", animatedHasCash);
                claimAnimator.SetTrigger("tear");
            }
            else
            {
                // With no animator nothing will call OnPostItHidden, so the animation counts as
                // finished at once and ClaimItemsResponse completes the claim directly.
                this.claimAnimationCompleted = true;
                this.completed = false;
            }
        }
    }

    public void StartMoney()
    {   
        // Runs only for a cash reward, as set by SetupRewards or FAKEMONEY.
        if(this.hasCash)
        {
            moneySpline.Reset();
            moneySpline.Go();
            this.moneyParticle.Play();
            var emissionModule = moneyParticle.emission;
            emissionModule.enabled = true;
        }
    }

    public void OnMoneyDone()
    {
        var emissionModule = moneyParticle.emission;
        emissionModule.enabled = false;
        moneySpline.Reset();
        DALBEVEL.Core.instance._navBars.UpdateCurrency(true);
        // Passes true here and false in OnGoldDone.
        DALBEVEL.Core.instance._navBars.ShakeYourMoneyMaker(true);
    }

    public void StartGold()
    {
        if(this.hasGold)
        {
            goldSpline.Reset();
            goldSpline.Go();
            goldParticle.Play();
            var emissionModule = goldParticle.emission;
            emissionModule.enabled = true;
        }
    }

    public void OnGoldDone()
    {
        var emissionModule = goldParticle.emission;
        emissionModule.enabled = false;
        goldSpline.Reset();
        DALBEVEL.Core.instance._navBars.UpdateCurrency(true);
        DALBEVEL.Core.instance._navBars.ShakeYourMoneyMaker(false);
    }

    public void StartGeneric()
    {
        var emissionModule = genericParticle.emission;
        emissionModule.enabled = true;
        // Rewinding to time 0 restarts the effect from its beginning on every call.
        genericParticle.time = 0f;
        genericParticle.Play();
    }

    /// <summary>
    /// The challenge last passed to InitPostIt or UpdatePostIt. RequiresUpdate compares against it,
    /// and UpdateChallenge reads live progress from it.
    /// </summary>
    Constants.ChallengeBase trackedChallenge;

    /// <summary>
    /// True from an UpdatePostIt that set a trigger until UpdateChallenge or CompleteChallenge
    /// runs. InitPostIt and UpdatePostIt return early while it is set.
    /// </summary>
    private bool updating = false;

    /// <summary>
    /// A different challenge or a changed completed flag always counts as a change. Otherwise the
    /// progress string is compared with standardProgress. For a completed challenge that string is
    /// the target value itself; otherwise it is the live amount cast to int. For example, a live 7
    /// against a stored "5" returns true.
    /// </summary>
    private bool RequiresUpdate(Constants.StaticChallenge challenge, bool completed)
    {
        if (trackedChallenge != challenge || this.completed != completed)
        {
            return true;
        }

        string progress;
        if(completed)
        {
            progress = challenge.value;
        }
        else
        {
            progress = ((int)Constants.ChallengeBase.GetCurrentAmount(PlayerProfile.instance.TempStatsStandard, challenge)).ToString();
        }
		return progress != standardProgress;
    }

    public void InitPostIt(Constants.StaticChallenge challenge, Action onClaimed, bool completed)
    {   
        // Ignored while an update animation is running.
        if (updating)
        {
            return;
        }
		claimButton.SetActive(false);
        donesclamation.SetActive(false);

        this.onClaimed = onClaimed;
        instructions.text = TextBible.instance.GetText("challenges_text", challenge.id);
        trackedChallenge = challenge;

        int prevprogress = PlayerProfile.instance.currentStandardChallengeValue;
        int currprogress = (int)Constants.ChallengeBase.GetCurrentAmount(PlayerProfile.instance.TempStatsStandard, trackedChallenge);
		
		standardProgress = prevprogress.ToString();

        this.completed = completed;

        // -1 means nothing is stored, as after a claim: the live amount is shown at once and then
        // stored. Otherwise the stored amount is shown and left unchanged, so UpdatePostIt can
        // animate the gap up to the live amount.
        if (-1 == prevprogress)
        {
            UpdateChallenge();
            // Store current progress.
            PlayerProfile.instance.currentStandardChallengeValue = currprogress;
        }
        else
        {
            float prevprog = FormatProgress(trackedChallenge, prevprogress);

            // {0:F0} rounds to a whole percent, so a fraction of 0.456 shows as "46%".
            progress.text = string.Format("{0:F0}%", prevprog * 100);
            progressDial.fillAmount = prevprog;        
        }

        // Rewards.
        SetupRewards(challenge.rewards);        
    }

    public void UpdatePostIt(Constants.StaticChallenge challenge, ChallengeMessage msg, bool completed)
    {
        if (updating)
        {
            return;
        }

        // A completed challenge always proceeds. An incomplete one is skipped when RequiresUpdate
        // finds nothing changed.
        if (!completed && !RequiresUpdate(challenge, completed))
        {
            return;
        }

        this.message = msg;

        instructions.text = TextBible.instance.GetText("challenges_text", challenge.id);
        trackedChallenge = challenge;

        // The previous amount is read before the live one is stored, and it decides below whether
        // a trigger fires. For example, stored 3 and live 5 fires "update", while equal amounts on
        // an incomplete challenge set no trigger and leave updating false.
        int prevprogress = PlayerProfile.instance.currentStandardChallengeValue;
        int currprogress = (int)Constants.ChallengeBase.GetCurrentAmount(PlayerProfile.instance.TempStatsStandard, trackedChallenge);
		standardProgress = prevprogress.ToString();

        // Store current progress.
        PlayerProfile.instance.currentStandardChallengeValue = currprogress;

        this.completed = completed;

        if (prevprogress != currprogress || completed)
        {
            if (completed)
            {
                claimAnimator.SetTrigger("complete");
            }
            else
            {
                claimAnimator.SetTrigger("update");
            }

            // A later call is blocked until the animation calls UpdateChallenge or CompleteChallenge.
            updating = true;
        }
    }

    /// <summary>
    /// Replaces the stored amount on screen with the live one and ends the updating block.
    /// standardProgress goes back to "0".
    /// </summary>
    public void UpdateChallenge()
    {
        // Update the progress anim instead, don't need to reload the prefab.
        int currprogress = (int)Constants.ChallengeBase.GetCurrentAmount(PlayerProfile.instance.TempStatsStandard, trackedChallenge);
        float currprog = FormatProgress(trackedChallenge, currprogress);

        progress.text = string.Format("{0:F0}%", currprog * 100);
        progressDial.fillAmount = currprog;

		standardProgress = "0";
        updating = false;
    }

    /// <summary>
    /// Shows a full dial and the claim button, then ends the updating block so OnClick can claim.
    /// </summary>
    public void CompleteChallenge()
    {
        instructions.text = TextBible.instance.GetText("challenge_screen", "COMPLETED_CLAIM");
        progress.text = "100%";
        progressDial.fillAmount = 1;

        donesclamation.SetActive(true);
        this.claimButton.SetActive(true);
        completedParticle.Play();

        updating = false;
    }

    public void OnPostItReadyForUpdate()
    {
        // Completes a claim whose reply arrived before OnPostItHidden had marked the animation
        // finished.
        if(this.claimResponseReceived)
        {
            claimResponseReceived = false;
            if(null != this.onClaimed)
            {
                // Challenge claimed: reset the profile setting. This will trigger a reload.
                PlayerProfile.instance.currentStandardChallengeValue = -1;

                this.onClaimed.Invoke();
            }
        }
    }

    public void OnPostItHidden()
    {
        // Marks the claim animation as finished so a later ClaimItemsResponse completes the claim.
        // Clearing completed makes RequiresUpdate treat the next completed call as a change.
        claimAnimationCompleted = true;
        this.completed = false;

        if (PlayerProfile.instance != null)
            PlayerProfile.instance.RefreshChallenges();
    }

    private static float FormatProgress(Constants.ChallengeBase challenge, int current)
    {
        // challenge.value must parse as an Int32 target, or Int32.Parse throws.
        // Constants.FormatProgress then turns the current amount and the target into the fraction
        // used for the text and the dial.
        int target = Int32.Parse(challenge.value);
        float progress = 0;
        Constants.FormatProgress(challenge.progressFormat, challenge.comparator, current, target, out progress);

        return progress;
    }

    private void SetupRewards(Dictionary<string, int> rewards)
    {
        // Only the first entry in the dictionary's enumeration order is shown and checked. hasGold
        // or hasCash becomes true when its key is "gold" or "cash", which StartGold and StartMoney
        // then test.
        hasGold = false;
        hasCash = false;

        var enumerator = rewards.GetEnumerator();
        enumerator.MoveNext();
        var reward = enumerator.Current;
        rewardPanel.Setup(reward.Key, reward.Value);

        hasGold |= reward.Key == "gold";
        hasCash |= reward.Key == "cash";
    }

    #region AnimationSwitch

    /// <summary>
    /// Read by StartMoney and StartGold, and copied into the animator bools by OnClick.
    /// SetupRewards and the FAKE methods overwrite them.
    /// </summary>
    private bool hasCash = false;
    private bool hasGold = false;

    /// <summary>
    /// Plays the tear animation as for a cash reward without calling ClaimItems. Without an
    /// animator it marks the animation finished, as OnClick does.
    /// </summary>
    public void FAKEMONEY()
    {
        if (null != this.claimAnimator)
        {
            this.claimAnimationCompleted = false;
            this.hasCash = true;
            this.hasGold = false;

            claimAnimator.SetBool("Gold", this.hasGold);
            claimAnimator.SetBool("Cash", this.hasCash);
            claimAnimator.SetTrigger("tear");
        }
        else
        {
            this.claimAnimationCompleted = true;
            this.completed = false;
        }
    }

    /// <summary>
    /// Same as FAKEMONEY, but for a gold reward.
    /// </summary>
    public void FAKEGOLD()
    {
        if (null != this.claimAnimator)
        {
            this.claimAnimationCompleted = false;
            this.hasCash = false;
            this.hasGold = true;

            claimAnimator.SetBool("Gold", this.hasGold);
            claimAnimator.SetBool("Cash", this.hasCash);
            claimAnimator.SetTrigger("tear");
        }
        else
        {
            this.claimAnimationCompleted = true;
            this.completed = false;
        }
    }

    /// <summary>
    /// Same as the other two with both animator bools false, leaving hasCash and hasGold unchanged.
    /// </summary>
    public void FAKEGENERIC()
    {
        if (null != this.claimAnimator)
        {
            this.claimAnimationCompleted = false;

            claimAnimator.SetBool("Gold", false);
            claimAnimator.SetBool("Cash", false);
            claimAnimator.SetTrigger("tear");
        }
        else
        {
            this.claimAnimationCompleted = true;
            this.completed = false;
        }
    }

    #endregion

}
