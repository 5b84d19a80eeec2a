// Stand-in for the Unity engine's WWW: a GET request to this machine (localhost or 127.0.0.1), such
// as a stand-in server on loopback, is done for real in the background; every other address is done at
// once with an error, no text and no texture, since this build loads nothing from the network.
// A coroutine that yields it waits until it is done.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;

namespace UnityEngine
{
	public class WWW : IDisposable, IEnumerator
	{
		readonly string _url;
		readonly Task<string> _request;

		public WWW(string url) : this(url, null, null)
		{
		}

		public WWW(string url, byte[] postData, Dictionary<string, string> headers)
		{
			_url = url;
			Uri uri;
			if (Uri.TryCreate(url, UriKind.Absolute, out uri) && uri.IsLoopback && postData == null)
				_request = Get(uri, headers);
		}

		static async Task<string> Get(Uri uri, Dictionary<string, string> headers)
		{
			using (var client = new HttpClient())
			using (var message = new HttpRequestMessage(HttpMethod.Get, uri))
			{
				if (headers != null)
					foreach (KeyValuePair<string, string> h in headers)
						message.Headers.TryAddWithoutValidation(h.Key, h.Value);
				using (HttpResponseMessage response = await client.SendAsync(message).ConfigureAwait(false))
				{
					response.EnsureSuccessStatusCode();
					return await response.Content.ReadAsStringAsync().ConfigureAwait(false);
				}
			}
		}

		public bool isDone
		{
			get { return _request == null || _request.IsCompleted; }
		}

		public string error
		{
			get
			{
				if (_request == null)
					return "no network in this build: nothing loaded from " + _url;
				if (!_request.IsCompleted)
					return null;
				return _request.IsCompletedSuccessfully ? null : _request.Exception.GetBaseException().Message;
			}
		}

		public string text
		{
			get { return _request != null && _request.IsCompletedSuccessfully ? _request.Result : string.Empty; }
		}

		public Texture2D texture
		{
			get { return null; }
		}

		object IEnumerator.Current
		{
			get { return null; }
		}

		bool IEnumerator.MoveNext()
		{
			return !isDone;
		}

		void IEnumerator.Reset()
		{
		}

		public void Dispose()
		{
		}
	}
}
