using UnityEngine;
using Brameren;

public abstract partial class Shooter
{
    /// <summary>
    /// Every client's part of a shot landing: the impact effect for the surface, and the effect of
    /// the gadget the shot carried (the low byte of fx is its slot, 0xff for none; an ammo hit on
    /// a thief carries the thief's net ID in the high 16 bits). A trap is laid where the shot
    /// landed under the shot's net ID; ammo lets its area effect off on the thief it hit.
    /// </summary>
    protected void OnDamageFx(Vector3 p, Vector3 n, byte ppi, int fx, short netID) {
        ImpactFx(p, n, ppi);

        int index = fx & 0xff;
        if (index == 0xff || gadgetWheel == null || index >= gadgetWheel.slots.Length || gadgetWheel.slots[index] == null) {
            return;
        }
        GadgetSlot slot = gadgetWheel.slots[index];
        GadgetData data = slot.constData;

        if (slot.type == GadgetType.Trap) {
            GameObject asset = slot.asset as GameObject;
            if (asset != null) {
                new AgentParams()
                    .Set(kNetID, netID)
                    .Set(kDuration, ((Fixed16)slot.duration).bits)
                    .Set(kAreaEffectHash, data.areaEffectHash)
                    .Set(kMultiplier, 1)
                    .Link(null)
                    .InstantiatePooled(gameController, asset, p, Quaternion.identity);
            }
            if (isLocal) {
                // The trap gadget is deferred: its use is only spent once the trap is down.
                var activation = new GadgetActivationData(index, true, GadgetActivationFlags.Force, (byte)PRandom.Next(ref gameController.gameSeed));
                GadgetSlot s = GadgetAgentAux.BeginActivateGadget(this, activation, 1f);
                if (s != null) {
                    GadgetAgentAux.EndActivateGadget(this, s, activation);
                    DeactivateGadget(index);
                }
            }
        } else if (slot.type == GadgetType.Ammo && isLocal) {
            Thief hit = Thief.FindWithPawnID((fx >> 16) & 0xffff);
            if (hit != null && hit.inGame && Constants.areaEffects.ContainsKey(data.areaEffectHash)) {
                hit.photonView.RPC("rpcOnAreaEffectEnter", PhotonTargets.All, data.areaEffectHash, p, (byte)1);
            }
        }
    }

    /// <summary>
    /// Drops one parachute at spot carrying the gadget's asset (a trap); uses two net IDs from
    /// netID, one for the trap and one for the chute.
    /// </summary>
    private void DropParachute(GadgetSlot x, ParachuteGadgetData pd, ref short netID, int seed, float time, Vector3 spot) {
        AgentParams.DropChute(this, GameController.assets.trapParachutePrefab, pd, ref netID, seed, time, spot);
    }
}
