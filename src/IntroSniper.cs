/*
 * Fills the sniper's intro panel for one thief with the mask face, the lowercase name, the gadget
 * slots and a rank line. SetupThief reads gadgets from the persona's IDs while in a Photon room,
 * and from the thief's gadget wheel otherwise. Later, UpdateThief syncs the panel with a remote
 * thief's wheel.
 */
using UnityEngine;
using UnityEngine.UI;

class IntroSniper : MonoBehaviour
{
    public Image face = null;
    public Text thiefName = null;
    public GameObject[] gadgets = null;
    public Text[] gadgetName = null;

    public Text rank = null;

    public void SetupThief(Thief t)
    {
        face.sprite = Resources.Load<Sprite>(t.maskInfo.icon);
        thiefName.text = t.gamePlayer.persona.name.ToLower();

        gameObject.SetActive(true);
        // Stays -1 unless a rank can be computed, which makes the rank line read "RANK ?".
        int r = -1;

        if (PhotonNetwork.inRoom)
        {
            string gadget = t.gamePlayer.persona.gadgetID0;

            gadgets[0].SetActive(!string.IsNullOrEmpty(gadget));

            if (!string.IsNullOrEmpty(gadget))
            {
                gadgetName[0].text = Constants.FindGadget(gadget).humanReadableID;
            }

            gadget = t.gamePlayer.persona.gadgetID1;

            gadgets[1].SetActive(!string.IsNullOrEmpty(gadget));

            if (!string.IsNullOrEmpty(gadget))
            {
                gadgetName[1].text = Constants.FindGadget(gadget).humanReadableID;
            }

            gadget = t.gamePlayer.persona.gadgetID2;

            gadgets[2].SetActive(!string.IsNullOrEmpty(gadget));

            if (!string.IsNullOrEmpty(gadget))
            {
                gadgetName[2].text = Constants.FindGadget(gadget).humanReadableID;
            }

            int cust = t.gamePlayer.persona.customers;

            // A negative customer count means no rank; a count of 0 or more is turned into a rank
            // index.
            if (-1 < cust)
            {
                r = Constants.ComputePlayerRankIndex(cust);
            }
        }
        else
        {
            // Offline, the wheel slots match the UI entries index for index, so empty slots are
            // hidden rather than packed.
            for (int index = 0; index < gadgets.Length; ++index)
            {
                gadgets[index].SetActive(null != t.gadgetWheel.slots[index]);

                if (null != t.gadgetWheel.slots[index])
                {
                    gadgetName[index].text = t.gadgetWheel.slots[index].humanReadableID;
                }
            }
        }

        // The rank text is optional.
        if (null != rank)
        {
            if (-1 < r)
            {
                rank.text = string.Format("RANK {0}", r);
            }
            else
            {
                rank.text = "RANK ?";
            }
        }
    }

    public void UpdateThief( Thief t )
    {
        // Only remote thieves are synced here.
        if (!t.isLocal)
        {
            if (null != t.gadgetWheel)
            {
                for (int index = 0; index < gadgets.Length; ++index)
                {
                    if (null != t.gadgetWheel.slots[index])
                    {
                        // The UI is touched only when the shown name differs from the wheel's, or
                        // when a visible entry's slot has become empty.
                        if (t.gadgetWheel.slots[index].humanReadableID != gadgetName[index].text)
                        {
                            gadgets[index].SetActive(true);
                            gadgetName[index].text = t.gadgetWheel.slots[index].humanReadableID;
                        }
                    }
                    else if (gadgets[index].activeSelf)
                    {
                        gadgets[index].SetActive(false);
                    }
                }
            }
        }
    }
}
