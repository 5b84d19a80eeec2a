using UnityEngine;

public class Football : MonoBehaviour
{
	private readonly float THROW_SPEED = 20f;
	private readonly float THROW_HEIGHT = 0.125f;
	
	private Thief thief;
	private float throwTime;
	private float currentThrowTime;
	private float throwHeight;
	private Vector3 originalPosition;
	private Vector3 fakedPosition;

	public void Setup(Thief t)
	{
		thief = t;
		gameObject.layer = thief.gameObject.layer;
		TransformAux.SnapToParent(transform, thief.footballSlot);
		transform.localScale = Vector3.one;
		thief.football = this;
		thief.hasFootball = true;
	}

	public void ThrowTo(Thief t)
	{
		// Flight time and arc height both scale with distance. For example, 10 units takes 0.5 s
		// and peaks 1.25 units above the line.
		float distance = (t.footballSlot.position - transform.position).magnitude;
		throwTime = distance / THROW_SPEED;
		currentThrowTime = throwTime;
		throwHeight = distance * THROW_HEIGHT;
		transform.parent = null;
		fakedPosition = transform.position;
		originalPosition = transform.position;
		// The old holder is released before the receiver is stored. In flight, hasFootball is
		// false on the receiver, and Update animates only in that state.
		thief.football = null;
		thief.hasFootball = false;
		thief = t;
	}

	void Update()
	{
		if (!thief || !thief.footballSlot) {
			return;
		}
		if (!thief.hasFootball) {
			currentThrowTime -= Time.deltaTime;
			
			//I make the football be at the exact position if the thief has moved in the middle of the gameplay.
			if ((currentThrowTime <= 0 || (fakedPosition - thief.footballSlot.position).sqrMagnitude <= 0.1f)) {
				TransformAux.SnapToParent(transform, thief.footballSlot);
				transform.localScale = Vector3.one;
				thief.football = this;
				thief.hasFootball = true;
				currentThrowTime = 0;
			} else {
				float lerp = 1 - (currentThrowTime/throwTime);
				Vector3 destiny = thief.transform.position;
				destiny.y += 1;//I don't know why this is happening, but if I don't make this, the ball never get in place
				Vector3 linePoint = Vector3.Lerp(originalPosition, destiny, lerp);
				// This keeps the point without the arc, so the proximity test above ignores the
				// height of the arc.
				fakedPosition = linePoint;
				// The sine term is 0 at both ends and reaches throwHeight halfway through the
				// throw.
				linePoint.y += Mathf.Sin(lerp * Mathf.PI) * throwHeight;
				transform.position = linePoint;
			}
		}
	}
}
