// Stand-in for the Unity engine's Bounds: an axis-aligned box given by centre and extents.
using System;

namespace UnityEngine
{
	[Serializable]
	public struct Bounds
	{
		Vector3 m_Center;
		Vector3 m_Extents;

		public Bounds(Vector3 center, Vector3 size)
		{
			m_Center = center;
			m_Extents = size * 0.5f;
		}

		public Vector3 extents { get { return m_Extents; } }

		// Grows the box, as little as it must, to take in the point.
		public void Encapsulate(Vector3 point)
		{
			Vector3 min = Vector3.Min(m_Center - m_Extents, point);
			Vector3 max = Vector3.Max(m_Center + m_Extents, point);
			m_Extents = (max - min) * 0.5f;
			m_Center = min + m_Extents;
		}
	}
}
