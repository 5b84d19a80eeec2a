// Stand-in for the Unity engine's RectTransform: a Transform with a rectangle of a given size
// (sizeDelta). Nothing moves its anchors from the centre of the parent's rectangle or its pivot from
// the centre of its own, where the engine starts them, so the rectangle is centred on the pivot and
// the anchored position is the local position.
namespace UnityEngine
{
	public sealed class RectTransform : Transform
	{
		public enum Axis
		{
			Horizontal = 0
		}

		Vector2 m_SizeDelta = new Vector2(100f, 100f);

		internal RectTransform()
		{
		}

		public Rect rect
		{
			get { return new Rect(-0.5f * m_SizeDelta.x, -0.5f * m_SizeDelta.y, m_SizeDelta.x, m_SizeDelta.y); }
		}

		public Vector2 anchoredPosition
		{
			get { return localPosition; }
			set { localPosition = new Vector3(value.x, value.y, localPosition.z); }
		}

		public Vector2 sizeDelta
		{
			get { return m_SizeDelta; }
			set { m_SizeDelta = value; }
		}

		public Vector2 pivot
		{
			get { return new Vector2(0.5f, 0.5f); }
		}

		// Lower left corner relative to the lower left anchor.
		public Vector2 offsetMin
		{
			get { return anchoredPosition - m_SizeDelta * 0.5f; }
			set
			{
				Vector2 offset = value - offsetMin;
				m_SizeDelta -= offset;
				anchoredPosition += offset * 0.5f;
			}
		}

		// Upper right corner relative to the upper right anchor.
		public Vector2 offsetMax
		{
			get { return anchoredPosition + m_SizeDelta * 0.5f; }
			set
			{
				Vector2 offset = value - offsetMax;
				m_SizeDelta += offset;
				anchoredPosition += offset * 0.5f;
			}
		}

		// Horizontal is the only axis callers size along.
		public void SetSizeWithCurrentAnchors(Axis axis, float size)
		{
			m_SizeDelta.x = size;
		}

		// The four corners in world space: bottom left, top left, top right, bottom right.
		public void GetWorldCorners(Vector3[] fourCornersArray)
		{
			Rect r = rect;
			fourCornersArray[0] = TransformPoint(new Vector3(r.xMin, r.yMin, 0f));
			fourCornersArray[1] = TransformPoint(new Vector3(r.xMin, r.yMax, 0f));
			fourCornersArray[2] = TransformPoint(new Vector3(r.xMax, r.yMax, 0f));
			fourCornersArray[3] = TransformPoint(new Vector3(r.xMax, r.yMin, 0f));
		}
	}
}
