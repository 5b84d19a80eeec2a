/*
 * Reveals UI text word by word over a set time. Setting text hides the whole string; Update then
 * uncovers one word boundary per step and keeps the unrevealed tail wrapped in a hiding colour
 * tag. Callbacks fire when speaking begins and when the full text is shown.
 */
using System;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class TalkyText : Text {

	#region //-- Public Fields
	
	
	// Constants
	private const int MAX_WORDS = 256;
	
	// Delegates	
	public EventTrigger.TriggerEvent onFinishSpeaking;
	#endregion
	
	#region //-- Private (non-Unity) Instance Fields
	
	/// <summary>
	/// Keeps the text as given, colour tags included; base.text holds the partly revealed copy.
	/// </summary>
	private string _internalTextUnchanged = String.Empty;
	
	private float _rate;
	private float _timeout;
	private int _wordCount;
	private int _wordIndex;
	
	/// <summary>
	/// End position of each word in the given text; words past the 256th are counted but not
	/// recorded.
	/// </summary>
	private readonly int[] _wordIndices = new int [MAX_WORDS];
	
	#endregion
	
	#region //-- Private (static) Fields
	
	private static readonly Regex _regex = new Regex("<color=#[A-Za-z0-9]+>");
	private static readonly Regex _regex2 = new Regex("</color>");
		
	#endregion

	#region //-- Authoring Fields
	
    public float time = 1;

	#endregion
	
	#region //-- Public Properties
	public System.Action OnBeginSpeaking { get; set; }
	public System.Action OnFinishSpeaking { get; set; }
	
	public override string text {
		get { return base.text; }
		set { 
			// Assigning the same string again is ignored, so a running reveal is not restarted.
			if (value == _internalTextUnchanged) {
				return;
			}
			_internalTextUnchanged = value;
	 
			String s = StripColourTags(_internalTextUnchanged);
			// The whole string starts hidden, with its own colour tags stripped so they cannot
			// override the hiding colour.
			base.text = String.Format("<color=#00000001>{0}</color>", s);
		
			_wordCount = 0;
			// Starts at 1, so the first step already shows two words. For example, "Hi there
			// friend" records 2, 8 and 15; with time 1 each step takes a third of a second, the
			// first step shows "Hi there" and the next shows everything.
			_wordIndex = 1;
			// record the index of every word inside the string
			for (int i = 0; i < value.Length;) {
				// find end of word
				while (i < value.Length && !Char.IsWhiteSpace(value[i])) {
					i++;
				}
				
				if (_wordCount < MAX_WORDS) {
					_wordIndices[_wordCount] = i;
				}
				_wordCount++;
				
				// find start of next word
				while (i < value.Length && Char.IsWhiteSpace(value[i])) {
					i++;
				}
			}
			
			_rate = time / _wordCount;
			_timeout = _rate;
			HandleBeginSpeaking();
		}
	}
	#endregion
	
	#region //-- Public Methods
	public void Skip() {
		// show all words
		_wordIndex = _wordCount - 1;
		// update text next extraneous text change
		_timeout = 0f;
	}
	#endregion
	
	#region //-- Private Methods
	private string StripColourTags(string s) {
		return _regex2.Replace(_regex.Replace(s,String.Empty),String.Empty);
	}
	
	private void HandleBeginSpeaking() {
		if (OnBeginSpeaking != null) {
			OnBeginSpeaking();
		}
	}
	
	private void HandleFinishSpeaking() {
		if (OnFinishSpeaking != null) {
			OnFinishSpeaking();
		}
		
		if (onFinishSpeaking != null) {
			var data = new BaseEventData(EventSystem.current);
			data.selectedObject = this.gameObject;
			onFinishSpeaking.Invoke(data);
		}
	}

	#endregion

	#region //-- Unity Callbacks
	void Update() {
		if (_wordIndex < _wordCount) {
			if ((_timeout -= Time.deltaTime) <= 0f) {
				if (_wordIndex == _wordCount - 1) {
					if (base.text != _internalTextUnchanged) {
						base.text = _internalTextUnchanged;
						HandleFinishSpeaking();
					}
				} else {
					_timeout += _rate;
					// get the substring up to the word starting at [_wordIndex]
					int i = _wordIndices[Math.Min(_wordIndex, MAX_WORDS - 1)];
					string substring = _internalTextUnchanged.Substring(0, i);
					String s = _internalTextUnchanged.Substring(i, _internalTextUnchanged.Length-i);
					
					s = _regex.Replace(s, String.Empty);
					s = _regex2.Replace(s, String.Empty);
 
					string tag = String.Empty;
					// If the revealed part leaves a colour tag open, it is closed first so the
					// hiding wrapper is not nested inside it.
					if (_regex.Matches(substring).Count > _regex2.Matches(substring).Count) {
						tag = "</color>";
					}
					
					// set text to the substring + invisible characters for rest
					base.text = substring +tag+ "<color=#00000001>" +s+ "</color>";
					_wordIndex++;
				}
			}
		} else if (_wordCount == _wordIndex && base.text != _internalTextUnchanged) {
			base.text = _internalTextUnchanged;
			HandleFinishSpeaking();
		}
	}
	#endregion
}
