/*
 * UI token that shows a formatted count, plays a named move animation, and passes its landing
 * event on to an optional callback.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace DALBEVEL
{
	public class EORGachaToken : MonoBehaviour
	{
		public Text _counter;

		public string _moveAnim;

		private Animation _animation;

		public int amount { get; private set; }

		public Action onGachaLanded { get; set; }

		protected void Start()
		{
			// Start must have run before StartMoving, which plays on this component.
			_animation = GetComponent<Animation>();
		}

		public void SetQuantity(string format, int amount)
		{
			this.amount = amount;
			_counter.text = string.Format(format, amount);
		}

		public void StartMoving()
		{
			_animation.Play(_moveAnim);
		}

		public void OnGachaLanded()
		{
			if (onGachaLanded != null)
			{
				onGachaLanded();
			}
		}
	}
}
