/*
 * Drives a test screen that lets a user pick a role, edit four thief rows and then build a result
 * list for the end-of-round flow. Start fills the labels and creates the rows once, and OnEnable
 * refreshes the labels on later activations. The role toggles rewrite the role label and row 0,
 * which is the only row that can show the local player. Resolving builds one sniper plus one
 * player per row into GamePlayer.players, then raises the event that matches the chosen role.
 * Showing and hiding go through the animator, whose state callbacks report back to the base
 * screen.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections;
using System.Collections.Generic;

namespace DALBEVEL
{
    public class DevTestEOR : UiScreen
    {
        public RectTransform      _menuTransform;

        public Text      _roleDescription;
        public Text      _bankValueLabel;
        public Text      _xpLabel;
        public GameObject _thiefInfoTemplate;

        /// <summary>
        /// Fetched in Awake, so it is set before the show and hide methods use it.
        /// </summary>
        private Animator                _animator;
        /// <summary>
        /// Starts as Sniper, so row 0 begins as a bot until the thief toggle is used.
        /// </summary>
        private GameRole                _role = GameRole.Sniper;
        /// <summary>
        /// Row 0 is the template's own component and rows 1 to 3 are clones, so the list holds four
        /// entries after Start.
        /// </summary>
        private List<DevThiefInfo>      _thiefInfo = new List<DevThiefInfo>(4);
        /// <summary>
        /// Stays false until Start has built the rows, so OnEnable skips its refresh on the first
        /// activation.
        /// </summary>
        private bool                    _started;

        protected void Awake()
        {
            base.Awake();
            _animator   = GetComponent<Animator>();
        }

        /// <summary>
        /// Runs as a coroutine but ends at once, so all set-up happens in a single call.
        /// </summary>
        protected IEnumerator Start()
        {
            UpdateBankValue();
            UpdateXP();
            InitialiseThiefDisplay();
            UpdateRoleDisplay();
            _started = true;
            yield break;
        }

        /// <summary>
        /// Unity calls OnEnable before Start on first activation, which is why the flag is checked
        /// here. It refreshes labels only; the rows are never rebuilt.
        /// </summary>
        protected void OnEnable()
        {
            if (_started)
            {
                UpdateRoleDisplay();
                UpdateBankValue();
                UpdateXP();
            }
        }

        private void Show()
        {
            _animator.SetBool(_animIdShow, true);
        }

        private void Hide()
        {
            _animator.SetBool(_animIdShow, false);
        }

        #region State Control

        protected override void PerformInvoke()
        {
            // Takes the speed from the base screen's state before the show flag is set.
            _animator.speed = state._mecanimSpeed;
            Show();
        }


        protected override void PerformDismiss()
        {
            _animator.speed = state._mecanimSpeed;
            Hide();
        }

        protected override void ResetDismissedComponents()
        {
            OnDismissed();
        }
        #endregion

        #region Mecanim State Events
        public void OnHidden()
        {
            ResetDismissedComponents();
        }

        public void OnShown()
        {
            OnInvoked();
        }
        #endregion

        #region Thief Info
        /// <summary>
        /// The template itself becomes row 0, and each clone copies it after row 0 has been filled
        /// in. Initialise and UpdateThiefInfo then overwrite the copied values. A second call would
        /// add four more rows, so it is called only from Start.
        /// </summary>
        private void InitialiseThiefDisplay()
        {
            Transform   parentTransform = _thiefInfoTemplate.transform.parent;
            GameObject  thiefTemplate   = _thiefInfoTemplate;
            int         customers       = PlayerProfile.instance.customers;
            DevThiefInfo thief;

            thief = _thiefInfoTemplate.GetComponent<DevThiefInfo>();
            _thiefInfo.Add(thief);
            thief.Initialise(0, customers);
            UpdateThiefInfo(0);
            
            for (int i = 0; i < 3; i++)
            {
                GameObject clone = Instantiate(thiefTemplate) as GameObject;
                thief = clone.GetComponent<DevThiefInfo>();
                // Passing false keeps the template's local layout values rather than its world
                // position.
                clone.transform.SetParent(parentTransform, false);
                _thiefInfo.Add(thief);
                thief.Initialise(i + 1, customers);
                UpdateThiefInfo(i + 1);
            }
        }

        private void UpdateThiefInfo(int index)
        {
            DevThiefInfo thief = _thiefInfo[index];
            
            // Only row 0 can show the local player, and only in the Thief role. Switching back to
            // Sniper turns it into BOT_0 again.
            if (index == 0 && _role == GameRole.Thief)
            {
                PlayerProfile profile = PlayerProfile.instance;
                thief.SetHuman(profile.nick, profile.publicID);
            }
            else
                thief.SetBot();
        }
        #endregion

        private void UpdateRoleDisplay()
        {
            switch (_role)
            {
                case GameRole.Sniper:
                    _roleDescription.text = "PLAYING SNIPER";
                    break;
                
                case GameRole.Thief:
                    _roleDescription.text = "PLAYING THIEF";
                    break;
            }
        }

        private void ChangeGameRole(GameRole role)
        {
            // Picking the role already in use does nothing.
            if (role != _role)
            {
                _role = role;
                UpdateRoleDisplay();
                
                UpdateThiefInfo(0);
            }
        }

        private void UpdateBankValue()
        {
            _bankValueLabel.text = string.Format("BANK $???");
        }

        private void UpdateXP()
        {
            PlayerProfile profile = PlayerProfile.instance;
            
            // Shows the computed level next to the raw XP, read fresh from the profile on each
            // call.
            _xpLabel.text = string.Format("LEVEL {0} (XP {1})", Constants.ComputePlayerLevel(profile.xp), profile.xp);
        }


        private void ResolveEOR()
        {
            List<GamePlayer>    players = new List<GamePlayer>(5);
            
            // The sniper goes first, so the list holds five entries in a fixed order: the sniper,
            // then rows 0 to 3.
            players.Add(ResolveSniper());

            for (int i = 0, count = _thiefInfo.Count; i < count; i++)
                players.Add(_thiefInfo[i].Resolve());
            // Replaces the shared static list, so earlier results are discarded.
            GamePlayer.players = players;

            // Begin EOR
            if (eventListener != null)
                eventListener.OnEvent(_role == GameRole.Sniper ? Noteable.ShowSniperEOR : Noteable.ShowThiefEOR);
        }

        private GamePlayer ResolveSniper()
        {
            PlayerProfile       profile = PlayerProfile.instance;
            GamePlayer          player;

            // In the Thief role the sniper is a bot, but it still takes the profile's xp and
            // customers below.
            if (_role == GameRole.Thief)
            {
                player = new GamePlayer(new MatchPersona {name = "SNIPERBOT", role = GameRole.Sniper}, 0, GamePlayerWho.AI);
                player.who = GamePlayerWho.AI;
            }
            else
            {
                player = new GamePlayer(new MatchPersona {name = profile.nick, role = GameRole.Sniper, publicID = profile.publicID}, 0, GamePlayerWho.AI);
                // Overwrites the AI value passed to the constructor, so the local sniper is tagged
                // You.
                player.who = GamePlayerWho.You;
            }
            
            player.persona.xp = profile.xp;
            player.persona.customers = profile.customers;
            
            return player;
        }
        
        public void OnToggleSniper()
        {
            ChangeGameRole(GameRole.Sniper);
        }
        
        public void OnToggleThief()
        {
            ChangeGameRole(GameRole.Thief);
        }

        public void OnResolveEOR()
        {
            ResolveEOR();
        }
    }
}
