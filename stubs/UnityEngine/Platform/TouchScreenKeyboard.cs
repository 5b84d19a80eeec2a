// Stand-in for the Unity engine's TouchScreenKeyboard: a desktop player has no on-screen keyboard, so it is
// not supported; one opened anyway holds its text and state and shows nothing.
namespace UnityEngine
{
	public enum TouchScreenKeyboardType
	{
		Default = 0,
		ASCIICapable = 1
	}

	public class TouchScreenKeyboard
	{
		TouchScreenKeyboard(string text, TouchScreenKeyboardType keyboardType)
		{
			this.text = text;
			active = true;
		}

		public static bool isSupported
		{
			get { return false; }
		}

		public static TouchScreenKeyboard Open(string text, TouchScreenKeyboardType keyboardType)
		{
			return new TouchScreenKeyboard(text, keyboardType);
		}

		public string text { get; }

		public bool active { get; set; }

		public bool done { get; }

		public bool wasCanceled { get; }
	}
}
