using UnityEngine;

namespace DALBEVEL
{
	/// <summary>
	/// A bookmark at the edge of the mask book; clicking it turns to the page of its collection.
	/// </summary>
	public class MaskCollectionBookmark : MonoBehaviour
	{
		public Constants.MaskCollection Collection { get; set; }
	}
}
