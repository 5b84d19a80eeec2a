/*
 * Wraps a chat view for one clan room. Joining builds the room name from the player's clan ID,
 * starts a switchboard connection if there is none, clears the view and joins. Update polls a
 * touch-screen keyboard and posts its text once the keyboard finishes without being cancelled.
 * Outgoing text is encoded by ChatHelper with the validation font and replacement character, while
 * status lines are written straight into the view under DefaultUser.
 */
using UnityEngine;

namespace DALBEVEL
{
	public class ClanChat : MonoBehaviour 
	{
		/// <summary>
		/// For a clan ID of 42 the room is "clan_42".
		/// </summary>
		private const string ClanChatNameFormat = "clan_{0}";

		/// <summary>
		/// Sender that ShowStatusMessage attaches to text placed in the view without PostMessage.
		/// </summary>
		public static readonly ChatUser DefaultUser = new ChatUser { userID = "-1" };

		public Font _chatValidationFont;
		public ChatiMessageStyle _chatView;
		public char _invalidChatCharacter = '?';

		/// <summary>
		/// Non-null only while a keyboard opened by OnShowKeyboard is pending.
		/// </summary>
		private TouchScreenKeyboard _keyboard;

        public void JoinChat()
        {
            Debug.Log("trying to join clan chat");
            if (_chatView != null)
            {
            	ChatSwitchboard sb;
                // The connection attempt is only started, not awaited, before the view joins.
                if (Core.instance.Switchboard != null)
                {
                    sb = Core.instance.Switchboard;
                    if (!sb.Connected)
                    {
                        sb.AttemptConnect();
                    }
                }

                _chatView.Clear();
                Debug.Log("joined clan chat");
                string chatName = string.Format(ClanChatNameFormat, PlayerProfile.instance.clanID);
                _chatView.JoinChat(chatName);
            }
        }

		public void LeaveChat()
		{
			if(_chatView != null)
			{
				_chatView.LeaveChat();
			}
		}

		void Update()
		{
			// See if keyboard is done
			if(_keyboard != null && _keyboard.done)
			{
				// Cancelled input is dropped; either way the field is nulled so a new keyboard can
				// open.
				if(_keyboard.wasCanceled == false)
				{
					// Keyboard is done, post msg
					PostChatMessage(_keyboard.text);
					
				}
				
				// Reset keyboard
				_keyboard = null;				
			}
		}
		
		public void OnShowKeyboard()
		{
			// The null check stops a second keyboard from opening while one is pending.
			if(TouchScreenKeyboard.isSupported && _keyboard == null)
			{
				_keyboard = TouchScreenKeyboard.Open(string.Empty, TouchScreenKeyboardType.ASCIICapable);
			}
		}

		public void ShowStatusMessage(string msg)
		{
			_chatView.PostText (msg, false, DefaultUser);
		}

		public void PostStatusMessage (string msg)
		{
			if (!string.IsNullOrEmpty (msg)) {
				Debug.Log ("post chat message");

				// Passes true as the last argument, where PostChatMessage passes false; a null
				// payload posts nothing.
				object payload = ChatHelper.Encode (msg, _chatValidationFont, _invalidChatCharacter, true);
				if (payload != null) {
					_chatView.PostMessage (payload); // the user ID is tacked on server-side
				}
			}
		}

		public void PostChatMessage(string msg)
		{
			if(!string.IsNullOrEmpty(msg))
			{
                Debug.Log("post chat message");

                // Returns null if the string is invalid
				object payload = ChatHelper.Encode(msg, _chatValidationFont, _invalidChatCharacter, false);
				if(payload != null)
				{
					_chatView.PostMessage (payload);	// the user ID is tacked on server-side
				}
			}
		}

	}
}
