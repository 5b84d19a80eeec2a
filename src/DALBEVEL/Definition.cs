/*
 * Asset that holds the screen flow settings: one FlowState reference per named screen, each
 * labelled through a Flow tag, the timing and easing of fades, blurs and camera moves, and a
 * separate array of states.
 */
using UnityEngine;

namespace DALBEVEL {

    public class Definition : ScriptableObject {

        /// <summary>
        /// Each Flow tag gives its field a readable label kept apart from the field name.
        /// </summary>
        [Flow("Title screen")] public FlowState _titleScreen;
        [Flow("Unreg. user boot")] public FlowState _unregisteredUserBoot;
        [Flow("Reg. user boot")] public FlowState _registeredUserBoot;
        [Flow("Post reg.")] public FlowState _postRegistration;
        [Flow("Enter Vault")] public FlowState _enterVault;
        [Flow("Office")] public FlowState _office;
        [Flow("Role Selection")] public FlowState _roleSelection;
        [Flow("Equip Gadgets")] public FlowState _equipGadgets;
        [Flow("Bag Store")] public FlowState _bagStore;
        [Flow("Rifle Store")] public FlowState _rifleStore;
        [Flow("Mask Store")] public FlowState _mask_store;
        [Flow("Black Market")] public FlowState _black_market;
        [Flow("Gacha Store")] public FlowState _gacha_store;
        [Flow("Matchmaking Van")] public FlowState _mmVan;
        [Flow("Sniper Room")] public FlowState _sniperRoom;
        [Flow("EOR")] public FlowState _endOfRound;
        [Flow("Post EOR")] public FlowState _postEndOfRound;
        [Flow("Leaderboards")] public FlowState _leaderboards;
        [Flow("Achievements")] public FlowState _achievements;
        [Flow("Inbox")] public FlowState _inbox;
        [Flow("Friends")] public FlowState _friends;
        [Flow("EventInfo")] public FlowState _eventInfo;
        [Flow("Challenges")] public FlowState _challenges;
        [Flow("Purchase History")] public FlowState _purchase_history;
        [Flow("Rank Season")] public FlowState _rank_season;
        [Flow("Event Bookie")] public FlowState _eventBookie;
        [Flow("Profile")] public FlowState _profile;
        [Flow("User Options")] public FlowState _userOptions;
        [Flow("Clan Join")] public FlowState _clanJoin;
        [Flow("Clan Inspect")] public FlowState _clanInspect;
        [Flow("Uer Account Disabled")] public FlowState _userAccountDisabled;
        [Flow("DEV")] public FlowState _devScreen;
        [Flow("DEV_TEST_EOR")] public FlowState _devTestEOR;
        /// <summary>
        /// Fade, blur and camera move settings pair an Easing.Func with an Easing.Ease. Camera
        /// rotation and field of view have easing fields but no time field of their own.
        /// </summary>
        public float _fadeSpeed = 1.0f;
        public float _fadeHold = 0.5f;
        public Easing.Func _fadeEasing;
        public Easing.Ease _fadeEaseType;
        public float _blurSpeed = 1.0f;
        public Easing.Func _blurEasing;
        public Easing.Ease _blurEaseType;
        public float _cameraMoveTime = 0.7f;
        public Easing.Func _cameraMoveEasing;
        public Easing.Ease _cameraMoveEasingType;
        public Easing.Func _cameraRotateEasing;
        public Easing.Ease _cameraRotateEasingType;
        public Easing.Func _cameraFoVEasing;
        public Easing.Ease _cameraFoVEasingType;

        /// <summary>
        /// Plain array with no Flow tag, separate from the named screen fields above.
        /// </summary>
        public FlowState[] _states;
    }
}
