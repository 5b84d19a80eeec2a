// Stand-in for the Unity engine's UI InputField: holds its text, cut to the character limit when one is set.
namespace UnityEngine.UI
{
	public class InputField : Selectable
	{
		string _text = string.Empty;
		int _characterLimit;

		public string text
		{
			get { return _text; }
			set
			{
				_text = value ?? string.Empty;
				if (_characterLimit > 0 && _text.Length > _characterLimit)
					_text = _text.Substring(0, _characterLimit);
			}
		}

		public int characterLimit
		{
			get { return _characterLimit; }
			set
			{
				_characterLimit = value;
				text = _text;
			}
		}
	}
}
