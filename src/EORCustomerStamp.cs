/*
 * Moves a stamp graphic over a queue of customer entries, stamping each in turn. Stamp enqueues a
 * customer and, when none is in progress, promotes it and starts the DoStamping coroutine. The
 * coroutine waits for StartStamping, eases to each customer and sets the animator's stamp flag.
 * OnStamped finishes a stamp and promotes the next queued customer, which lets the coroutine move
 * on. Once the queue is empty it eases back to the origin and calls the done callback. The result
 * and callbacks are shared fields that each Stamp call overwrites.
 */
using System.Collections;
using System.Collections.Generic;
using DALBEVEL;
using UnityEngine;
using UnityEngine.UI;

public class EORCustomerStamp : MonoBehaviour
{
	public delegate void OnDoneStamping();

	public delegate void OnStamp(int change);

	public Animator mainAnimator;

	public float inSpeed = 200f;
	public float stampSpeed = 150f;
	public float outSpeed = 200f;

	[Header("Stamping animation")]
	public Easing.Ease easeType = Easing.Ease.InOut;
	public Easing.Func easeFunc = Easing.Func.Quad;
	public float easeSpeed = 1f;

	public GameObject successStamp;
	public GameObject failureStamp;

	private Queue<EORCustomer> customers = new Queue<EORCustomer>(4);
	private EORCustomer nextStampCustomer = null;
	private RectTransform rectTransform;
	private Easing.Method easeMethod;

	/// <summary>
	/// Cleared only by StartStamping; until then the coroutine holds before its first move.
	/// </summary>
	private bool waitForStart = true;

	private bool stampSuccess;

	private OnDoneStamping onDoneStamping;

	private OnStamp onStamp;

	private void Start()
	{
		rectTransform = gameObject.GetComponent<RectTransform>();
		// The curve is fixed here, so changes to easeFunc or easeType after Start have no effect.
		easeMethod = Easing.GetFunction(easeFunc, easeType);
	}

	public void ResetStamping()
	{
		// The customer queue is not cleared here.
		nextStampCustomer = null;
		rectTransform.anchoredPosition = Vector2.zero;
	}

	public void StartStamping()
	{
		waitForStart = false;
	}

	public void Stamp(EORCustomer customer, bool success, OnDoneStamping doneCallback, OnStamp stampCallback)
	{
		stampSuccess = success;
		onDoneStamping = doneCallback;
		onStamp = stampCallback;
		customers.Enqueue(customer);
		if (nextStampCustomer == null)
		{
			// With no customer in progress, OnStamped only promotes the customer that was just
			// queued.
			OnStamped();
			StartCoroutine(DoStamping());
		}
	}

	public void OnStamped()
	{
		if (nextStampCustomer != null)
		{
			// First sibling draws the finished customer behind the others, and the next customer
			// is made last sibling so it draws on top. The result is reported to onStamp as +1 or
			// -1.
			nextStampCustomer.transform.SetAsFirstSibling();
			mainAnimator.SetBool("stamp", false);
			nextStampCustomer.Stamp(stampSuccess);
			if (onStamp != null)
			{
				onStamp((!stampSuccess) ? (-1) : 1);
			}
		}
		if (customers.Count > 0)
		{
			nextStampCustomer = customers.Dequeue();
			nextStampCustomer.transform.SetAsLastSibling();
		}
		else
		{
			nextStampCustomer = null;
		}
	}

	private IEnumerator DoStamping()
	{
		while (nextStampCustomer == null || waitForStart)
		{
			yield return null;
		}
		successStamp.SetActive(stampSuccess);
		failureStamp.SetActive(!stampSuccess);
		rectTransform.anchoredPosition = Vector2.zero;
		bool firstStamp = true;
		while (nextStampCustomer != null)
		{
			Vector2 currentPos = rectTransform.anchoredPosition;
			Transform currentParent = base.transform.parent;
			// Parenting to the customer without keeping world position and zeroing the position
			// puts the stamp on the customer. Returning to the old parent with world position kept
			// converts that point to an anchoredPosition in the original parent's space.
			base.transform.SetParent(nextStampCustomer.transform, false);
			rectTransform.anchoredPosition = Vector2.zero;
			base.transform.SetParent(currentParent, true);
			Vector2 end = rectTransform.anchoredPosition;
			rectTransform.anchoredPosition = currentPos;
			Vector2 start = rectTransform.anchoredPosition;
			Vector2 dir = end - start;
			float dist = dir.magnitude;
			Vector2 newPos = start;
			float totalTime;
			// Speeds are UI units per second: a 300-unit hop at stampSpeed 150 takes 2 s. Only the
			// first hop uses inSpeed.
			if (firstStamp)
			{
				totalTime = dist / inSpeed;
				firstStamp = false;
			}
			else
			{
				totalTime = dist / stampSpeed;
			}
			float accumulatedTime = 0f;
			while (totalTime - accumulatedTime > 0.01f)
			{
				newPos.x = easeMethod(accumulatedTime, totalTime, start.x, end.x);
				newPos.y = easeMethod(accumulatedTime, totalTime, start.y, end.y);
				rectTransform.anchoredPosition = newPos;
				yield return null;
				if (!mainAnimator.GetBool("stamp") && totalTime - accumulatedTime < 0.1f)
				{
					mainAnimator.SetBool("stamp", true);
				}
				// easeSpeed speeds up the clock, not totalTime, so a value of 2 finishes a 2 s
				// curve in 1 s.
				accumulatedTime += Time.deltaTime * easeSpeed;
			}
			// A short hop or a slow frame can skip the last 0.1s, so the flag is set here at the latest.
			mainAnimator.SetBool("stamp", true);
			EORCustomer lastCustomer = nextStampCustomer;
			// Waits until OnStamped swaps in the next customer or null.
			while (lastCustomer == nextStampCustomer)
			{
				yield return null;
			}
		}
		nextStampCustomer = null;
		Vector2 currStart = rectTransform.anchoredPosition;
		Vector2 currEnd = Vector2.zero;
		Vector2 currDir = currEnd - currStart;
		float currDist = currDir.magnitude;
		Vector2 currNewPos = currStart;
		// The return leg always uses QuadEaseInOut at outSpeed, regardless of easeFunc and
		// easeSpeed.
		float blahTime = currDist / outSpeed;
		float totalAccumulatedTime = 0f;
		while (blahTime - totalAccumulatedTime > 0.01f)
		{
			currNewPos.x = Easing.QuadEaseInOut(totalAccumulatedTime, blahTime, currStart.x, currEnd.x);
			currNewPos.y = Easing.QuadEaseInOut(totalAccumulatedTime, blahTime, currStart.y, currEnd.y);
			rectTransform.anchoredPosition = currNewPos;
			yield return null;
			totalAccumulatedTime += Time.deltaTime;
		}
		if (onDoneStamping != null)
		{
			onDoneStamping();
		}
	}
}
