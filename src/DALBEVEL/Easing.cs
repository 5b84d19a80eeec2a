/*
 * Penner-style easing curves, chosen by a curve family and an ease direction. GetFunction maps the
 * pair to a Method delegate. Each method maps elapsed time t within duration dur to a value
 * between begin and end, returning begin at t = 0 and end at t = dur. EORCustomerStamp calls the
 * delegate once per axis each frame.
 */
using System;
using UnityEngine;

namespace DALBEVEL
{
	public static class Easing
	{
		/// <summary>
		/// end is the target value, not the change, and every formula uses end - begin as the
		/// range. dur must be non-zero.
		/// </summary>
		public delegate float Method(float t, float dur, float begin, float end);

		public enum Func
		{
			Linear,
			Quad,
			Cubic,
			Quartic,
			Quintic,
			Sine,
			Circular
		}

		public enum Ease
		{
			In,
			Out,
			InOut
		}

		/// <summary>
		/// Linear ignores e. The result is null only for a value outside the Func or Ease enums.
		/// </summary>
		public static Method GetFunction(Func f, Ease e)
		{
			Method result = null;
			switch (f)
			{
			case Func.Linear:
				result = Linear;
				break;
			case Func.Quad:
				switch (e)
				{
				case Ease.In:
					result = QuadEaseIn;
					break;
				case Ease.Out:
					result = QuadEaseOut;
					break;
				case Ease.InOut:
					result = QuadEaseInOut;
					break;
				}
				break;
			case Func.Cubic:
				switch (e)
				{
				case Ease.In:
					result = CubicEaseIn;
					break;
				case Ease.Out:
					result = CubicEaseOut;
					break;
				case Ease.InOut:
					result = CubicEaseInOut;
					break;
				}
				break;
			case Func.Quartic:
				switch (e)
				{
				case Ease.In:
					result = QuarticEaseIn;
					break;
				case Ease.Out:
					result = QuarticEaseOut;
					break;
				case Ease.InOut:
					result = QuarticEaseInOut;
					break;
				}
				break;
			case Func.Quintic:
				switch (e)
				{
				case Ease.In:
					result = QuinticEaseIn;
					break;
				case Ease.Out:
					result = QuinticEaseOut;
					break;
				case Ease.InOut:
					result = QuinticEaseInOut;
					break;
				}
				break;
			case Func.Sine:
				switch (e)
				{
				case Ease.In:
					result = SineEaseIn;
					break;
				case Ease.Out:
					result = SineEaseOut;
					break;
				case Ease.InOut:
					result = SineEaseInOut;
					break;
				}
				break;
			case Func.Circular:
				switch (e)
				{
				case Ease.In:
					result = CircularEaseIn;
					break;
				case Ease.Out:
					result = CircularEaseOut;
					break;
				case Ease.InOut:
					result = CircularEaseInOut;
					break;
				}
				break;
			}
			return result;
		}

		public static float Linear(float t, float dur, float begin, float end)
		{
			return (end - begin) * (t / dur) + begin;
		}

		public static float QuadEaseIn(float t, float dur, float begin, float end)
		{
			// t becomes a 0..1 fraction. With t = 1, dur = 2, begin 0 and end 100, t becomes 0.5
			// and the result is 25.
			t /= dur;
			return (end - begin) * t * t + begin;
		}

		public static float QuadEaseOut(float t, float dur, float begin, float end)
		{
			t /= dur;
			// The same inputs give 0 - 100*0.5*(0.5-2) = 75, the mirror of ease-in.
			return begin - (end - begin) * t * (t - 2f);
		}

		public static float QuadEaseInOut(float t, float dur, float begin, float end)
		{
			// Time is measured in half durations, so t < 1 is the first half. Both halves meet at
			// begin + (end-begin)/2 when t = 1.
			t /= dur * 0.5f;
			if (t < 1f)
			{
				return (end - begin) * 0.5f * t * t + begin;
			}
			t -= 1f;
			return begin - (end - begin) * 0.5f * (t * (t - 2f) - 1f);
		}

		public static float CubicEaseIn(float t, float dur, float begin, float end)
		{
			t /= dur;
			return (end - begin) * t * t * t + begin;
		}

		public static float CubicEaseOut(float t, float dur, float begin, float end)
		{
			t /= dur;
			t -= 1f;
			return (end - begin) * (t * t * t + 1f) + begin;
		}

		public static float CubicEaseInOut(float t, float dur, float begin, float end)
		{
			t /= dur * 0.5f;
			if (t < 1f)
			{
				return (end - begin) * 0.5f * t * t * t + begin;
			}
			// Shifting t to -1..0 lets the second half rise from the midpoint: t = -1 gives half
			// the range, t = 0 gives all of it.
			t -= 2f;
			return (end - begin) * 0.5f * (t * t * t + 2f) + begin;
		}

		public static float QuarticEaseIn(float t, float dur, float begin, float end)
		{
			t /= dur;
			return (end - begin) * t * t * t * t + begin;
		}

		public static float QuarticEaseOut(float t, float dur, float begin, float end)
		{
			t /= dur;
			t -= 1f;
			return begin - (end - begin) * (t * t * t * t - 1f);
		}

		public static float QuarticEaseInOut(float t, float dur, float begin, float end)
		{
			t /= dur * 0.5f;
			if (t < 1f)
			{
				return (end - begin) * 0.5f * t * t * t * t + begin;
			}
			t -= 2f;
			return begin - (end - begin) * 0.5f * (t * t * t * t - 2f);
		}

		public static float QuinticEaseIn(float t, float dur, float begin, float end)
		{
			t /= dur;
			return (end - begin) * t * t * t * t * t + begin;
		}

		public static float QuinticEaseOut(float t, float dur, float begin, float end)
		{
			t /= dur;
			t -= 1f;
			return (end - begin) * (t * t * t * t * t + 1f) + begin;
		}

		public static float QuinticEaseInOut(float t, float dur, float begin, float end)
		{
			t /= dur * 0.5f;
			if (t < 1f)
			{
				return (end - begin) * 0.5f * t * t * t * t * t + begin;
			}
			t -= 2f;
			return (end - begin) * 0.5f * (t * t * t * t * t + 2f) + begin;
		}

		public static float SineEaseIn(float t, float dur, float begin, float end)
		{
			// Cos falls from 1 at t = 0 to 0 at t = dur, so the value runs from begin to end.
			return end - (end - begin) * Mathf.Cos(t * ((float)Math.PI / 2f) / dur);
		}

		public static float SineEaseOut(float t, float dur, float begin, float end)
		{
			return (end - begin) * Mathf.Sin(t * ((float)Math.PI / 2f) / dur) + begin;
		}

		public static float SineEaseInOut(float t, float dur, float begin, float end)
		{
			// Cos(pi t/dur) - 1 goes from 0 to -2, tracing a half cosine wave from begin to end.
			return begin - (end - begin) * 0.5f * (Mathf.Cos(t * (float)Math.PI / dur) - 1f);
		}

		public static float CircularEaseIn(float t, float dur, float begin, float end)
		{
			t /= dur;
			// A t beyond dur makes 1 - t*t negative and Sqrt returns NaN, while the polynomial
			// curves keep extrapolating past end.
			return begin - (end - begin) * (Mathf.Sqrt(1f - t * t) - 1f);
		}

		public static float CircularEaseOut(float t, float dur, float begin, float end)
		{
			t /= dur;
			t -= 1f;
			return (end - begin) * Mathf.Sqrt(1f - t * t) + begin;
		}

		public static float CircularEaseInOut(float t, float dur, float begin, float end)
		{
			t /= dur * 0.5f;
			if (t < 1f)
			{
				return begin - (end - begin) * 0.5f * (Mathf.Sqrt(1f - t * t) - 1f);
			}
			t -= 2f;
			return begin + (end - begin) * 0.5f * (Mathf.Sqrt(1f - t * t) + 1f);
		}
	}
}
