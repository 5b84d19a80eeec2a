// Stand-in for the Unity engine's UI Text: holds the string and the font settings set on it; lays out and
// draws nothing.
namespace UnityEngine.UI
{
	public class Text : Graphic
	{
		string _text = string.Empty;

		public virtual string text
		{
			get { return _text; }
			set { _text = value ?? string.Empty; }
		}

		public Font font { get; set; }

		public int fontSize { get; set; } = 14;

		public FontStyle fontStyle { get; set; }

		public TextAnchor alignment { get; set; }

		public bool supportRichText { get; set; }
	}
}
