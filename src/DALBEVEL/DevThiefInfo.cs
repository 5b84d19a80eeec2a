/*
 * Holds one editable thief row and turns its fields into a GamePlayer. The owner screen calls
 * Initialise once, then SetHuman or SetBot each time the role changes, and Resolve when results
 * are built. The toggle handlers keep the chosen end state between those calls.
 */
using UnityEngine;
using UnityEngine.UI;

namespace DALBEVEL
{
    public class DevThiefInfo : MonoBehaviour
    {
        
        public Text         _name;
        public Toggle       _escaped;
        public Toggle       _captured;
        public Toggle       _killed;
        public InputField   _cashStolen;
        public InputField   _customers;
        public InputField   _timePlayed;

        private int                 _index;
        private string              _publicId;
        /// <summary>
        /// Starts as Escaped whatever the toggles first show, until one of them is switched on.
        /// </summary>
        private GamePlayerEndState  _endState = GamePlayerEndState.Escaped;
        
        /// <summary>
        /// The index given here is used later in the bot name. Cash is filled with text that does
        /// not parse as a number, and play time defaults to 60.
        /// </summary>
        public void Initialise(int index, int customers)
        {
            _index = index;
            _cashStolen.text = "???";
            _customers.text = customers.ToString();
            _timePlayed.text = "60";
        }

        public void SetHuman(string name, string publicId)
        {
            _name.text     = name;
            _customers.text = PlayerProfile.instance.customers.ToString();
            // Locks the customer field to the profile's value for the local player.
            _customers.interactable = false;
            _publicId       = publicId;
        }

        public void SetBot()
        {
            _name.text = string.Format("BOT_{0}", _index);
            // Unlocks the field but keeps whatever value it already holds.
            _customers.interactable = true;
            _publicId = string.Empty;
        }

        public GamePlayer Resolve()
        {
            MatchPersona    persona;
            GamePlayerWho   who;
            GamePlayer      player;

            persona = new MatchPersona
            {
                name     = _name.text,
                role     = GameRole.Thief,
                publicID = _publicId,
            };
            // A row with an id becomes Human, never You, even when it is the local player's row.
            who = string.IsNullOrEmpty(_publicId) ? GamePlayerWho.AI : GamePlayerWho.Human;
            
            player = new GamePlayer(persona, 0, who);
            
            // A failed TryParse yields 0, so the "???" cash text resolves to 0 cash.
            if (string.IsNullOrEmpty(_cashStolen.text))
                player.cash = 0;
            else
                int.TryParse(_cashStolen.text, out player.cash);
            
            if (string.IsNullOrEmpty(_customers.text))
                player.persona.customers = 0;
            else
                int.TryParse(_customers.text, out player.persona.customers);

            // Parses using the current culture, so the default "60" becomes 60 seconds.
            if (string.IsNullOrEmpty(_timePlayed.text))
                player.playTime = 0f;
            else
                float.TryParse(_timePlayed.text, out player.playTime);
            
            player.endState = _endState;
                
            return player;
        }
        #region Inspector Events
        public void OnEscapedToggle(bool value)
        {
            // Only a toggle switched on changes the state, so switching one off keeps the last
            // value.
            if (value)
                _endState = GamePlayerEndState.Escaped;
        }
        
        public void OnCapturedToggle(bool value)
        {
            if (value)
                _endState = GamePlayerEndState.Arrested;
        }

        public void OnKilledToggle(bool value)
        {
            if (value)
                _endState = GamePlayerEndState.Killed;
        }
        #endregion
    }
}
