/*
 * Base for checks a helper must pass before firing; TutorialManager reads IsMet when an event
 * arrives.
 */
using UnityEngine;

namespace Tutorial
{
	public abstract class TutorialCondition : MonoBehaviour
	{
		public abstract bool IsMet { get; }
	}
}
