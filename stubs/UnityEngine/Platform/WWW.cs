// Stand-in for the Unity engine's WWW: this build loads nothing from the network, so every request is
// done at once with an error, no text and no texture.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
	public class WWW : IDisposable
	{
		readonly string _url;

		public WWW(string url)
		{
			_url = url;
		}

		public WWW(string url, byte[] postData, Dictionary<string, string> headers)
		{
			_url = url;
		}

		public bool isDone
		{
			get { return true; }
		}

		public string error
		{
			get { return "no network in this build: nothing loaded from " + _url; }
		}

		public string text
		{
			get { return string.Empty; }
		}

		public Texture2D texture
		{
			get { return null; }
		}

		public void Dispose()
		{
		}
	}
}
