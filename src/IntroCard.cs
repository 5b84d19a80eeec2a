/*
 * Fills an intro card for either a thief or the sniper. It shows the player's formatted name, a
 * rank line, gadget slots and a background tint that marks local or remote players. SetupAsThief
 * and SetupAsSniper each activate the card, fill the gadget slots and rank, and then set
 * Initialised. A thief card also records which thief it shows.
 */
using UnityEngine;
using UnityEngine.UI;

public class IntroCard : MonoBehaviour
{
    public RawImage background = null;
    public Image face = null;
    public Text playerName = null;
    public GameObject[] gadgets = null;
    public Text[] gadgetName = null;

    public Text rank = null;

    public bool Initialised { get; private set; } // set when this card is driven with a thief to display.
    public Thief TrackedThief { get; private set; } // who does this card represent - null if not a thief card.

    /// <summary>
    /// The local tint is green and the remote tint is dark purple, so the viewer can tell their own
    /// card apart.
    /// </summary>
    private Color localColour = new Color(0.2f, 0.4f, 0.2f, 1.0f);
    private Color remoteColour = new Color(0.2f, 0.1f, 0.2f, 1.0f);

    public void SetupAsThief(Thief t, Sprite faceSprite, bool localPlayer)
    {
        // Without a mask icon the card is left untouched: it stays hidden, Initialised stays false
        // and TrackedThief keeps its old value.
        if (null == t.maskInfo || string.IsNullOrEmpty(t.maskInfo.icon))
        {
            return;
        }

        TrackedThief = t;

        face.sprite = faceSprite;
        playerName.text = PlayerProfile.GetFormattedNameAndTitle(t.gamePlayer.persona.name, t.gamePlayer.persona.title, true).ToLower();

        gameObject.SetActive(true);

        SetupThiefGadgets(t.gamePlayer.persona);
        SetupRank(t.gamePlayer);

        if (localPlayer)
        {
            background.color = localColour;
        }
        else
        {
            background.color = remoteColour;
        }

        Initialised = true;
    }

    public void SetupAsSniper( GameController gc )
    {
        if (null != gc.sniper)
        {
            // The card counts as local only when this client runs the sniper.
            bool localPlayer = (null != gc.localSniper);
            Shooter sniper = gc.sniper;
            playerName.text = PlayerProfile.GetFormattedNameAndTitle(sniper.gamePlayer.persona.name, sniper.gamePlayer.persona.title, true).ToLower();
            gameObject.SetActive(true);

            SetupSniperGadgets(gc);
            SetupRank(gc.sniper.gamePlayer);

            if (localPlayer)
            {
                background.color = localColour;
            }
            else
            {
                background.color = remoteColour;
            }

            Initialised = true;
        }
    }

    private void SetupSniperGadgets(GameController gc)
    {
        // Only a local sniper has a gadget wheel to read; otherwise every slot is shown with a "?"
        // name.
        SniperPlayer sniperPlayer = gc.localSniper;

        if (null != sniperPlayer)
        {
            GadgetSlot[] slots = sniperPlayer.gadgetWheel.slots;

            int index = 0;

            // Names are packed into consecutive entries, skipping empty slots. For example, three
            // slots with the middle one empty fill entries 0 and 1.
            foreach (var gadget in slots)
            {
                if ( gadget != null)
                {
                    gadgetName[index++].text = gadget.humanReadableID;
                }
            }

            // Hides the entries left after packing, up to the number of wheel slots; in the
            // example, entry 2.
            while (index < slots.Length)
            {
                gadgets[index++].SetActive(false);
            }
        }
        else
        {
            for (int index = 0; index < gadgets.Length; ++index)
            {
                gadgets[index].SetActive(true);
                gadgetName[index].text = "?";
            }
        }
    }

    private void SetupThiefGadgets( MatchPersona persona )
    {
        // Thief cards have exactly three slots from the persona; a null or empty gadget ID hides
        // that slot, and a set ID is looked up for its display name.
        string gadget = persona.gadgetID0;

        gadgets[0].SetActive(!string.IsNullOrEmpty(gadget));

        if (!string.IsNullOrEmpty(gadget))
        {
            gadgetName[0].text = Constants.FindGadget(gadget).humanReadableID;
        }

        gadget = persona.gadgetID1;

        gadgets[1].SetActive(!string.IsNullOrEmpty(gadget));

        if (!string.IsNullOrEmpty(gadget))
        {
            gadgetName[1].text = Constants.FindGadget(gadget).humanReadableID;
        }

        gadget = persona.gadgetID2;

        gadgets[2].SetActive(!string.IsNullOrEmpty(gadget));

        if (!string.IsNullOrEmpty(gadget))
        {
            gadgetName[2].text = Constants.FindGadget(gadget).humanReadableID;
        }
    }

    private void SetupRank(GamePlayer player)
    {
        // The rank line is optional; when present it shows a "??" placeholder.
        if (null != rank)
        {
            string s = "??";

            rank.text = s;
        }
    }
}
