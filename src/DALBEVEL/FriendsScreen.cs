/*
 * Runs the friends screen: it lists friends as cards, lists incoming friend requests with accept
 * and ignore buttons, and sends new requests typed by the player. On start it fills the request
 * list from the profile. It then either asks the server for friends when the cached list is dirty,
 * or shows the cached friends. While enabled it rebuilds the friend list whenever the profile
 * reports a friend list change, and request cards are rebuilt through OnPlayerProfileUpdated.
 * Showing and hiding are driven by the animator's show flag.
 */
using UnityEngine;
using Facebook.Unity;
using UnityEngine.UI;
using System.Collections;
using System.Collections.Generic;


namespace DALBEVEL {
	public class FriendsScreen : UiScreen {
        public Animator mainAnimator;
        public FriendCard friendCardPrefab;
        public FriendRequestCard friendRequestCardPrefab;

        public InputField friendRequestInput;

        public GameObjectsContainer friendRequestsContainer;
        public GameObjectsContainer friendCardContainer;

        public RectTransform FriendRequestTransform;
        public List<FriendRequestCard> friendRequestCards;

        public GameObject NoRequests;
        public GameObject RequestsHolder;

        public GameObject NoFriends;
        public GameObject FriendsHolder;

        public GameObject LoggedInFBState;
        public GameObject LoggedOutFBState;
        public GameObject ServerOverlay;

        public RawImage LoggedInAvatar;
        public Text FacebookName;
        public InputField YourUserID;

        /// <summary>
        /// The input field doubles as a status line, showing one of these two texts after a send.
        /// </summary>
        string requestSent { get { return TextBible.instance.GetText( "friends_text","SENT" ); } }
        string alreadySent { get { return TextBible.instance.GetText( "friends_text", "ALREADY_REQUESTED" ); } }

        public void ResetUserIDInput() {
            YourUserID.text = PlayerProfile.instance.publicID;
        }

        public void OnSyncClicked() {
            if ( FB.IsLoggedIn ) {
                PlayerProfile.instance.SyncFacebookFriends();
            }
        }

        /// <summary>
        /// Both lists start in their empty state, and the user ID field shows the player's public
        /// ID before any data is applied.
        /// </summary>
        protected IEnumerator Start() {
            friendCardContainer.Clear();
            friendRequestsContainer.Clear();
            ResetUserIDInput();

            ToggleFriendsList( false );
            ToggleRequests( false );

            OnPlayerProfileUpdated( PlayerProfile.instance );

            // A dirty list triggers a server fetch whose reply reaches OnFriendListResponse.
            // Otherwise the cached friends are applied at once with an empty error.
            if ( PlayerProfile.instance.FriendsListIsDirty )
                OnFriendsListChanged();
            else
                OnFriendListResponse( string.Empty, PlayerProfile.instance.LocallyCachedFriends );

            yield break;
        }

        void ToggleFriendsList( bool show ) {
            NoFriends.SetActive( !show );
            FriendsHolder.SetActive( show );
        }

        void ToggleRequests( bool show ) {
            NoRequests.SetActive( !show );
            RequestsHolder.SetActive( show );
        }

        void OnFriendsListChanged() {
            PlayerProfile.instance.GetFriends( PlayerProfile.instance.FriendListIDs, false, OnFriendListResponse );
        }

        void OnFriendListResponse( string error, Dictionary<int, PlayerPublicProfile> friends ) {
            // Cards are rebuilt from scratch each time. The error text is not checked, so the
            // given dictionary is drawn as is.
            friendCardContainer.Clear();

            ToggleFriendsList( friends.Count > 0 );

            foreach ( var friend in friends ) {
                FriendCard friendCard;

                friendCard = Instantiate( friendCardPrefab );
                friendCard.Setup( friend.Value );

                // These copies are taken inside the loop so that each message button's listener
                // keeps this friend's ID and nickname.
                string friendID = friend.Key.ToString();
                string friendName = friend.Value.Nickname;

                friendCard.MessageButton.onClick.AddListener( () => OnClickMessage( friendID, friendName ) );

                friendCardContainer.AttachChild( friendCard.gameObject );
            }
        }

        void OnClickMessage( string friendID, string friendName) {
            Debug.Log( "on click message" );

            Director.instance.OnEvent( Noteable.Inbox );
            
        }

        public void OnSendFriendRequestClicked() {
            if ( string.IsNullOrEmpty( friendRequestInput.text ) )
                return;

            // Clicking again while the field shows a status text does nothing, so the status is
            // never sent as a user ID.
            if ( ( friendRequestInput.text == requestSent ) || ( friendRequestInput.text == alreadySent ) )
                return;

            // A user already in the sent requests is not sent again, and the field shows the
            // already requested text instead.
            if ( PlayerProfile.instance.FriendRequestsSent != null && PlayerProfile.instance.FriendRequestsSent.ContainsKey( friendRequestInput.text ) ) {
                friendRequestInput.text = alreadySent;
                return;
            }

            PlayerProfile.instance.SendFriendRequest(friendRequestInput.text, PlayerProfile.instance.nick );
            friendRequestInput.text = requestSent;
        }

        public override void OnPlayerProfileUpdated( PlayerProfile pp ) {
            if ( pp == null )
                return;

            friendRequestsContainer.Clear();

            // Listeners are stripped from every card kept in friendRequestCards before the new
            // cards are built.
            if (friendRequestCards != null )
                foreach (FriendRequestCard friendRequest in friendRequestCards) {
                    friendRequest.AcceptButton.onClick.RemoveAllListeners();
                    friendRequest.IgnoreButton.onClick.RemoveAllListeners();
                }

            ToggleRequests( pp.FriendRequestIDs.Count > 0 );

            // Height is sized from the friend request count at 70 per row, e.g. 3 requests gives
            // 210.
            UIHelpers.SetHeight( FriendRequestTransform, pp.FriendRequestIDs.Count * 70);

            foreach ( KeyValuePair<int , string> msg in pp.FriendRequestIDs ) {
                FriendRequestCard friendRequest;



                friendRequest = Instantiate( friendRequestCardPrefab );
                friendRequestsContainer.AttachChild( friendRequest.gameObject );

                //    this is needed to be able to pass the correct variables to the click methods
                int tempValue = msg.Key;
                FriendRequestCard tempCard = friendRequest;

                friendRequest.Init( msg.Value, msg.Key );

                friendRequest.AcceptButton.onClick.AddListener( () => OnClickAccept( tempValue , tempCard ));
                friendRequest.IgnoreButton.onClick.AddListener( () => OnClickIgnore( tempValue , tempCard ));
                
                if ( friendRequestCards == null )
                    friendRequestCards = new List<FriendRequestCard>();

                friendRequestCards.Add( friendRequest );
            }
        }

        /// <summary>
        /// Buttons are disabled after the profile call, so a request can be answered only once from
        /// this card.
        /// </summary>
        void OnClickAccept( int userID , FriendRequestCard card ) {
            PlayerProfile.instance.AcceptFriendRequest( userID );

            card.DisableButtons();
        }

        void OnClickIgnore( int userID , FriendRequestCard card ) {
            PlayerProfile.instance.IgnoreFriendRequest( userID );

            card.DisableButtons();
        }

        /// <summary>
        /// The subscription lasts only while the component is enabled, and it is skipped when no
        /// profile instance exists yet.
        /// </summary>
        protected void OnEnable() {
            if ( PlayerProfile.instance != null )
                PlayerProfile.instance.OnFriendsListChanged += OnFriendsListChanged;
        }

        protected void OnDisable() {
            if ( PlayerProfile.instance != null )
                PlayerProfile.instance.OnFriendsListChanged -= OnFriendsListChanged;
        }

        public void OnShown() {

        }

        /// <summary>
        /// Dismissal is reported from here through ResetDismissedComponents, not from
        /// PerformDismiss, which only starts the hide animation.
        /// </summary>
        public void OnHidden() {
            ResetDismissedComponents();
        }

        /// <summary>
        /// The transaction queue is refreshed with no callback before the show animation starts.
        /// </summary>
        protected override void PerformInvoke() {
            PlayerProfile.instance.RefreshTransactionQueue( null );

            mainAnimator.SetBool( _animIdShow, true );
        }
		
		protected override void PerformDismiss() {

            mainAnimator.SetBool( _animIdShow, false );
		}
		
		protected override void ResetDismissedComponents() {
			OnDismissed();
		}
	}
}
