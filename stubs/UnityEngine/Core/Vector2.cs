// Stand-in for the Unity engine's Vector2: a 2D vector with the arithmetic the project's scripts use.
using System;

namespace UnityEngine
{
	/// <summary>
	/// Vector2 keeps Unity's tolerances for normalizing and ==; unlike Unity's Vector2, it has no
	/// ToString override, so it prints its type name.
	/// </summary>
	[Serializable]
	public struct Vector2
	{
		public float x;
		public float y;

		public Vector2(float x, float y)
		{
			this.x = x;
			this.y = y;
		}

		public static Vector2 zero { get { return new Vector2(0f, 0f); } }

		public float sqrMagnitude { get { return x * x + y * y; } }
		public float magnitude { get { return (float)Math.Sqrt(sqrMagnitude); } }

		public Vector2 normalized
		{
			get
			{
				float m = magnitude;
				return m > 1e-5f ? new Vector2(x / m, y / m) : zero;
			}
		}

		public static float Dot(Vector2 a, Vector2 b)
		{
			return a.x * b.x + a.y * b.y;
		}

		public static float Distance(Vector2 a, Vector2 b)
		{
			return (a - b).magnitude;
		}

		public static Vector2 operator +(Vector2 a, Vector2 b) { return new Vector2(a.x + b.x, a.y + b.y); }
		public static Vector2 operator -(Vector2 a, Vector2 b) { return new Vector2(a.x - b.x, a.y - b.y); }
		public static Vector2 operator *(Vector2 a, float d) { return new Vector2(a.x * d, a.y * d); }
		public static Vector2 operator *(float d, Vector2 a) { return new Vector2(a.x * d, a.y * d); }

		public static bool operator ==(Vector2 a, Vector2 b) { return (a - b).sqrMagnitude < 1e-10f; }
		public static bool operator !=(Vector2 a, Vector2 b) { return !(a == b); }

		public override bool Equals(object obj) { return obj is Vector2 && x.Equals(((Vector2)obj).x) && y.Equals(((Vector2)obj).y); }
		/// <summary>
		/// Unity combines the component hashes with a shift and xor, but HashCode.Combine gives
		/// different values and can change from one run to the next.
		/// </summary>
		public override int GetHashCode() { return HashCode.Combine(x, y); }
	}
}
