/*
 * Handles the sniper's fire button. A press fires through SniperUI only while the game is in play,
 * no animation is busy and the sniper can fire; a coroutine then plays the fire and ammo
 * animations. A positive ammo count plays a shot, then waits for the ammo animation's hidden event
 * and for the sniper to be able to fire again. A count of zero plays a reload timed from the
 * rifle's reload time. The busy flag blocks a second shot while the coroutine runs, and
 * ShowGadgetIcon swaps the button sprite and fades the ammo display.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections;
using UnityEngine.EventSystems;

/// <summary>
/// Fire button
/// </summary>
class FireBtn : MonoBehaviour, IPointerDownHandler
{
	public SniperUI				sniperUI;
	public Animator				fireAnimator;
	public Animator				ammoAnimator;
	public DALBEVEL.EventProxy		ammoEventProxy;
	public Image				fireImage;
	public Sprite				defaultFireImage;

	// internal
	
	const float					AMMO_CHAMBER_TIME = 0.333f; // seconds
	const float					AMMO_RELOAD_TIME = 0.333f; // seconds
	
	// mutable
	
	bool						busy;	// prevent reentrancy
	bool						ammoDone;
	
	// methods
	
	private void Awake()
	{
		fireImage.sprite = defaultFireImage;
		// Routes the ammo animation's hidden event to OnAmmoDone, which ends the wait in
		// UpdateFireAnimation.
		ammoEventProxy.onHidden = OnAmmoDone;
	}

	public void ShowGadgetIcon(Sprite icon)
	{
		// A null icon restores the default sprite and brings the ammo display back.
		if (null == icon)
		{
			fireImage.sprite = this.defaultFireImage;
			this.ammoAnimator.SetBool("fadeOut", false);
			return;
		}

		this.fireImage.sprite = icon;
		this.ammoAnimator.SetBool("fadeOut", true);
	}

	private void DoFire()
	{
		GameController gc = sniperUI.gameController;
		SniperPlayer sp = gc.localSniper;
		if(GameState.Play == gc.state && !busy && !sp.firing && sp.canFire)
		{
			ShootResult ret = new ShootResult();
			sniperUI.OnFire(ref ret);
			// The count is read after OnFire has run, so a count of zero here leads into the
			// reload branch.
			StartCoroutine(UpdateFireAnimation(ret, sp.ammoCount));
		}
	}

	public void OnPointerDown(PointerEventData eventData)
	{
		DoFire();
	}

	public void OnAmmoDone(DALBEVEL.EventProxy ep)
	{
		ammoDone = true;
	}

	public void Reload()
	{
		StartCoroutine(UpdateFireAnimation(new ShootResult(), 0));
	}
	
	private IEnumerator UpdateFireAnimation(ShootResult sr, int ammoCount)
	{
		busy = true;
		
		if(0 < ammoCount)
		{
			fireAnimator.SetBool("fire", true);
			
			// not hit a trap target?
			if(null == sr.trap)
			{
				ammoAnimator.SetBool("fire", true);
				
				// If the sniper's count still matches the one passed in, no hidden event is
				// awaited. If it differs, the loop waits for OnAmmoDone.
				ammoDone = ammoCount == sniperUI.gameController.localSniper.ammoCount;
				
				while(!ammoDone || !sniperUI.gameController.localSniper.canFire)
				{
					yield return null;
				}
				
				ammoAnimator.SetBool("fire", false);
				// Steps the animator by a tiny amount so the cleared flag takes effect at once.
				ammoAnimator.Update(0.001f);
			}
			
			fireAnimator.SetBool("fire", false);
			
			sniperUI.UpdateAmmo(false, 1);
		}
		else
		{
			ammoDone = false;
			
			float time = sniperUI.gameController.localSniper.rifle.reloadTime;
			
			fireAnimator.SetBool("reload", true);
			fireAnimator.SetBool("fire", true);
			
			ammoAnimator.SetBool("fadeOut", true);
			ammoAnimator.SetBool("reload", true);
			
			// Waits until half a second before the reload time ends. For example, a 2.0 s reload
			// waits 1.5 s, and a reload of 0.5 s or less does not wait.
			if(0.5f < time)
			{
				yield return new WaitForSeconds(time - 0.5f);
			}
			
			ammoAnimator.SetBool("fadeOut", false);
			fireAnimator.SetBool("reload", false);
			
			// InitializeAmmo is called with true here, and with false once the sniper has stopped
			// reloading.
			sniperUI.InitializeAmmo(true);
			
			while(sniperUI.gameController.localSniper.reloading)
			{
				yield return null;
			}
			
			sniperUI.InitializeAmmo(false);
			
			fireAnimator.SetBool("fire", false);
			
			ammoAnimator.SetBool("reload", false);
			ammoAnimator.Update(0.001f);
		}
		
		busy = false;
	}
}
