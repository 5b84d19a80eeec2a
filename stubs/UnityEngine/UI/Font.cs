// Stand-in for the Unity engine's Font, FontStyle and TextAnchor. A font here stands for a dynamic font
// backed by a full system font: it has a glyph for every assigned, printable character, and none for
// control characters, private-use or unassigned code points and lone surrogate halves.
using System.Globalization;

namespace UnityEngine
{
	public enum FontStyle
	{
		Bold
	}

	public enum TextAnchor
	{
		MiddleCenter
	}

	public class Font : Object
	{
		public bool HasCharacter(char c)
		{
			switch (char.GetUnicodeCategory(c))
			{
				case UnicodeCategory.Control:
				case UnicodeCategory.PrivateUse:
				case UnicodeCategory.OtherNotAssigned:
				case UnicodeCategory.Surrogate:
					return false;
				default:
					return true;
			}
		}
	}
}
