// Stand-in for the Unity engine's Input, Touch, TouchPhase and KeyCode: nothing is ever pressed and
// there are no touches.
using System;

namespace UnityEngine
{
	public enum KeyCode
	{
		Escape = 27,
		Space = 32,
		Alpha0 = 48,
		Alpha1 = 49,
		Alpha2 = 50,
		Alpha3 = 51,
		Alpha5 = 53,
		Alpha6 = 54,
		Alpha7 = 55,
		Alpha8 = 56,
		Alpha9 = 57,
		BackQuote = 96,
		A = 97,
		B = 98,
		C = 99,
		D = 100,
		E = 101,
		F = 102,
		G = 103,
		H = 104,
		I = 105,
		J = 106,
		K = 107,
		L = 108,
		M = 109,
		N = 110,
		O = 111,
		P = 112,
		Q = 113,
		R = 114,
		S = 115,
		T = 116,
		U = 117,
		V = 118,
		W = 119,
		X = 120,
		Y = 121,
		Z = 122,
		Delete = 127,
		Keypad2 = 258,
		Keypad4 = 260,
		Keypad6 = 262,
		Keypad8 = 264,
		KeypadDivide = 267,
		KeypadMultiply = 268,
		KeypadMinus = 269,
		KeypadPlus = 270,
		F1 = 282,
		F2 = 283,
		F3 = 284,
		F5 = 286,
		F7 = 288,
		F8 = 289,
		F9 = 290,
		F10 = 291,
		RightShift = 303,
		LeftShift = 304,
		Mouse0 = 323
	}

	public enum TouchPhase
	{
		Began = 0,
		Moved = 1,
		Stationary = 2,
		Ended = 3,
		Canceled = 4
	}

	public struct Touch
	{
		public int fingerId { get; }
		public Vector2 position { get; }
		public TouchPhase phase { get; }
	}

	public static class Input
	{
		public static bool multiTouchEnabled { get; set; }
		/// <summary>
		/// Fixed at zero in this stub, whereas Unity reports the current pointer position in screen
		/// pixels.
		/// </summary>
		public static Vector3 mousePosition { get { return Vector3.zero; } }
		/// <summary>
		/// Always zero here, unlike Unity, which returns the device's accelerometer reading.
		/// </summary>
		public static Vector3 acceleration { get { return Vector3.zero; } }
		public static int touchCount { get { return 0; } }

		public static Touch GetTouch(int index)
		{
			throw new ArgumentException("Index out of bounds: there are no touches.");
		}

		public static bool GetKeyDown(KeyCode key) { return false; }
		public static bool GetKeyUp(KeyCode key) { return false; }
	}
}
