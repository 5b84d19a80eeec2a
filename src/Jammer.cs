/*
 * A popup gadget that holds the game in the thief-cloak play state while it exists: it signals
 * that state on Awake and signals 0 on destroy. Releasing it explodes it, and a shot-down
 * explosion on the local side adds to the local sniper's jammer count.
 */
using UnityEngine;

public class Jammer : PopupGadget, Signals
{
    /// <summary>
    /// Narrows pawnID to a short.
    /// </summary>
    public short netID { get { return (short)pawnID; } }

	protected void Awake()
	{
		base.Awake();
		if (gameController != null) gameController.Signal(GameSignal.GamePlayState, (int)GamePlayState.ThiefCloak);
	}
	
	protected void OnDestroy()
	{
		base.OnDestroy();
		if (gameController != null) gameController.Signal(GameSignal.GamePlayState, 0);
	}
	
	#region Signals implementation
	
	public void OnSignal(int data)
	{
	}
	
	#endregion
	
	
	protected override void OnRelease()
	{
		Explode(false);
	}
	
	protected override void Explode(bool shotDown)
	{
		base.Explode(shotDown);
		if (shotDown && isLocal && gameController.localSniper != null) {
			gameController.localSniper.gamePlayer.jammersShotDown++;
		}
	}
}
