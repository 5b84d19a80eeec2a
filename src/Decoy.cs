/*
 * A PopupGadget whose balloon appears as a clamped decoy callout on the local sniper's UI while it
 * exists. When shot down, it credits the local sniper's stats and notifies the sniper.
 */
using UnityEngine;

public class Decoy : PopupGadget
{
    protected void Awake()
    {
        base.Awake();

        if (gameController && null != gameController.localSniper)
        {
            gameController.localSniper.sniperUI.AddClampedCallout(balloon.gameObject, SniperUI.CalloutType.Decoy);
        }
    }

    protected void OnDestroy()
    {
        base.OnDestroy();

        if (gameController && null != gameController.localSniper)
        {
            gameController.localSniper.sniperUI.RemoveClampedCallout(balloon.gameObject);
        }
    }

    protected override void Explode(bool shotDown)
    {
        base.Explode(shotDown);

        // Stats change only when shotDown is true and this copy is local; an explosion that was
        // not a shot changes nothing.
        if (shotDown && isLocal)
        {
            if (null != gameController.localSniper)
            {
                ++gameController.localSniper.gamePlayer.decoysShotDown;
            }

            if (null != gameController.sniper)
            {
                gameController.sniper.OnDecoyDestroyed(_quality);
            }
        }
    }
}
