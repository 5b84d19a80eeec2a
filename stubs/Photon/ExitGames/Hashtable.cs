// Stand-in for Photon's ExitGames.Client.Photon.Hashtable: the dictionary Photon sends properties
// in; reading a missing key gives null.
using System.Collections.Generic;

namespace ExitGames.Client.Photon
{
	public class Hashtable : Dictionary<object, object>
	{
		public new object this[object key]
		{
			get
			{
				object value;
				TryGetValue(key, out value);
				return value;
			}
			set { base[key] = value; }
		}
	}
}
