/*
 * Moves the object along a Catmull-Rom curve through the points transforms, open or looping, at
 * speed units of path length per second, and faces it along the curve. Start turns the points into
 * cumulative distances that serve as the curve parameter. LateUpdate samples just behind and ahead
 * of the current time, and OnDrawGizmos draws the same curve in the editor.
 */
using UnityEngine;

[SelectionBase]
public class Spline : MonoBehaviour
{
	/// <summary>
	/// Each row belongs to one of the four control points and holds its t³, t², t and constant
	/// coefficients; with the 0.5 factor in Sample this is the Catmull-Rom basis.
	/// </summary>
	static readonly int[] coefs =
	{
		-1,  2, -1, 0,
		3, -5,  0, 2,
		-3,  4,  1, 0,
		1, -1,  0, 0,
	};
	
	// public params
	public Transform[] points;
	public float speed = 1f;
	[Range(0f, 1f)]
	public float startTime = 0f;
	public bool looping = true;
	
	// private data
	internal float time;
	float[] _times;
	/// <summary>
	/// Total path length; it is both the wrap point for time and the end of an open path.
	/// </summary>
	float _duration;

	protected void Start()
	{
		_times = GetDistances(points, out _duration, looping);
		time = startTime * _duration;
	}

	protected void LateUpdate()
	{
		time += Time.deltaTime * speed;
		// time wraps even when looping is false, so an object on an open path jumps back to the
		// start.
		time %= _duration;
		
		// The position is the midpoint of two samples 0.2 apart and the heading is the chord
		// between them, which smooths the facing. Open paths clamp both samples to the ends, and
		// on looping paths Sample wraps an end past _duration.
		float begin = time - 0.2f;
		float end = time + 0.2f;
		if (!looping)
		{
			begin = Mathf.Clamp(begin, 0f, _duration);
			end = Mathf.Clamp(end, 0f, _duration);
		}
		else
		{
			if (begin < 0f) begin += _duration;
			if (end < 0f) end += _duration;
		}

		Vector3 p0 = Sample(_times, points, _duration, begin);
		Vector3 p1 = Sample(_times, points, _duration, end);

		transform.position = (p0 + p1) * 0.5f;
		transform.rotation = Quaternion.LookRotation((p1 - p0).normalized);
	}

	protected void OnDrawGizmos()
	{
		float total;
		float[] dist = GetDistances(points, out total, looping);
		Gizmos.color = Color.white;
		int last = points.Length;
		for (int i = 0; i < last; i++)
		{
			Vector3 p0 = Sample(dist, points, total, dist[i]);
			float endTime = dist[(i + 1) % last];
			float beginTime = dist[i];
			if (endTime < beginTime) endTime += total;
			for (int j = 1; j <= 4; j++)
			{
				float time = (endTime - beginTime) * (j * 0.25f) + beginTime;
				time %= total;
				Vector3 p1 = Sample(dist, points, total, time);
				Gizmos.DrawLine(p0, p1);
				p0 = p1;
			}
		}
	}

	/// <summary>
	/// This builds cumulative distances. With segment lengths a→b 3, b→c 4 and c→a 5, a looping
	/// path gives [0, 3, 7] with total 12. An open path gives [0, 3, 7] with total 7, because the
	/// closing segment is skipped and the last entry is set to the total.
	/// </summary>
	static float[] GetDistances(Transform[] points, out float total, bool looping)
	{
		float[] result = new float[points.Length];
		float current = 0f;
		for (int i = 0; i < result.Length - (looping ? 0 : 1); i++)
		{
			float dist = Vector3.Distance(points[i].position, points[(i + 1) % points.Length].position);
			result[i] = current;
			current += dist;
		}
		total = current;
		if (!looping && result.Length > 0) result[result.Length - 1] = current;
		return result;
	}

	static Vector3 Sample(float[] times, Transform[] points, float wrapt, float t)
	{
		Vector3 result = Vector3.zero;

		// get the interval
		int size = times.Length, next, prev;
		if (t > wrapt) t %= wrapt;
		// next becomes the first index whose time is at least t. Example: times [0, 3, 7], wrap
		// 10, t = 5 gives next 2 and prev 1, so the local time is (5 − 3) / 4 = 0.5, and points 0,
		// 1, 2 and 0 (wrapped) are blended.
		for (next = 1; next < size && times[next] < t; next++) {}
		if (next > 0 && next < size)
		{
			prev = next - 1;
		}
		else // assumes times[0] == 0, may not be true with a custom path
		{
			// Past the last time, the segment runs from the last point back to point 0. For t = 8
			// in the example above, tnext becomes 10 and the local time is (8 − 7) / 3 ≈ 0.33.
			next = 0;
			prev = size - 1;
		}

		// normalize to the wrap time
		float tnext = times[next];
		float tprev = times[prev];
		if (tnext < tprev) tnext += wrapt;
		if (t < tprev) t += wrapt;
		float time = (t - tprev) / (tnext - tprev);
		
		for (int i = 0; i < 4; i++)
		{
			int index = next + i - 2;
			if (index < 0)
				index += size;
			else if (index >= size)
				index -= size;
			float coef = 0.5f * ((((coefs[(i << 2)] * time + coefs[(i << 2) + 1]) * time + coefs[(i << 2) + 2]) * time + coefs[(i << 2) + 3]));
			result += points[index].position * coef;
		}
		return result;
	}
}
