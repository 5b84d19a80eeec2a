using static DALBEVEL.Easing;
using Brameren;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Debug = Brameren.Debug;

namespace DALBEVEL
{
	/// <summary>
	/// A page of the mask book, made of a left and right single spread or one double spread, which
	/// can be dragged and wiped in or out horizontally.
	/// </summary>
	public class MaskPageSpread : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
	{
		[Serializable] public class Spread
		{
			public GameObject _root;
			public Text _title;
			public Image _titleBackground;
			public Image _titleFiller;
			public Text _count;
			public MaskStamp[] _stamps;
			public MaskAchievementButton _achievementButton;
		}

		private const int MaxMasks = 6;
		/// <summary>
		/// Mask index ii goes to stamp slot _fillOrder[ii], so the prefab's stamp array and this
		/// table must agree; the first three masks take slots 0, 1 and 2 in that order.
		/// </summary>
		private readonly int[] _fillOrder = new int[] {0, 3, 1, 4, 2, 5}; // I don't know why they're out of order, but they are.
		
		public Spread _left;
		public Spread _right;
		public Spread _double;
		public RectTransform _contentRoot;
		public GameObject _blankRight;
		public MaskPageWiper _wiper;
		public float _turnTime = 0.5f;
		public Func _pageTurnEaseFunc = Func.Sine;
		public Ease _pageTurnEaseType = Ease.InOut;
		public Action<MaskStamp> OnStampSelected { get; set; }
		public Action<MaskPageSpread> OnDragBegin { get; set; }
		public Action<MaskPageSpread> OnDragEnd { get; set; }

		/// <summary>
		/// Stamps with 0 quantity but that has been seen. The presence of entries in this dictionray
		/// indicates that there are masks in the collection that have not been previously purchased.
		/// Initially animated in (if there are any), selecting will mark them as seen.
		/// </summary>
		private Dictionary<MaskStamp, string> _newStamps = new Dictionary<MaskStamp, string>(MaxMasks);

		public Constants.MaskCollection Collection { get; private set; }

		private RectTransform _thisRect;
		private Vector3 _initialContentPosition;
		private float _contentWidth;
		private Vector2 _initialDragPos;
		private Vector2 _currentDragPos;
	
		/// <summary>
		/// Runs its body only once. It caches the unwiped content position and full width, which
		/// later wipes change, so calling it after a wipe would store the shrunken values.
		/// </summary>
		private void InitialiseGeometry()
		{
			if(null == _thisRect)
			{
				_thisRect = transform as RectTransform;
				
				_initialContentPosition = _contentRoot.localPosition;
				_contentWidth = _thisRect.rect.width;
			}
		}

		/// <summary>
		/// offset indexes collections and must be in range. A single spread also shows
		/// collections[offset + 1] on the right page, so a caller stepping through singles should
		/// advance by two.
		/// </summary>
		public void Initialise(IList<Constants.MaskCollection> collections, int offset)
		{
			InitialiseGeometry();

			// clear the new badge dictionary
			_newStamps.Clear();
			
			Collection = collections[offset];

			switch(Collection.spreadType)
			{
				case Constants.SpreadType.Single:
					EnableSpread(_double, false);
					ConfigureSpread(_left, Collection, offset, collections.Count);
					
					// if offset is last in the list, then the right page is blank, otherwise configure it like the left
					int idxRight = offset + 1;
					// On the last collection there is nothing for the right page, so the blank
					// page is shown in its place.
					if(idxRight < collections.Count)
					{
						ConfigureSpread(_right, collections[idxRight], idxRight, collections.Count);
						_blankRight.SetActive(false);
					}
					else
					{
						EnableSpread(_right, false);
						_blankRight.SetActive(true);
					}

				break;

				case Constants.SpreadType.Double:
					ConfigureSpread(_double, Collection, offset, collections.Count);
					EnableSpread(_left, false);
					EnableSpread(_right, false);
					_blankRight.SetActive(false);
				
				break;

				default: Debug.LogErrorf("Unexpected spread type: {0}", Collection.spreadType); break;
			}
		}

		/// <summary>
		/// Refreshes owned counts only; "new" badges and the layout are left as they are.
		/// </summary>
		public void UpdateSpreadState()
		{
			UpdateSpreadMaskState(_left);
			UpdateSpreadMaskState(_right);
			UpdateSpreadMaskState(_double);
		}

		private void UpdateSpreadMaskState(Spread spread)
		{
			// only update active pages
			if(!spread._root.activeInHierarchy)
				return;
			
			PlayerProfile profile = PlayerProfile.instance;
			foreach(MaskStamp stamp in spread._stamps)
			{
				if(false == stamp.gameObject.activeInHierarchy)
					continue;

				int itemsAvailable = profile.GetAvailableItems(stamp.Mask);
				stamp.UpdateQuantity(itemsAvailable);
			}
		}

		/// <summary>
		/// Narrows this rect to wipeFraction of the full width and slides it toward one edge. The
		/// content is moved back by the same amount, so the page appears cut rather than moved.
		/// With a width of 1000 and a fraction of 0.25, the rect is 250 wide, its x is ±375, and
		/// the content x is shifted by ∓375.
		/// </summary>
		private void ApplyWipe(bool fromLeft, float wipeFraction)
		{
			// scissor the content
			float width01	= _contentWidth * wipeFraction;
			_thisRect.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, width01);
			
			float offset	= Mathf.Max(0f, 1f - wipeFraction) * _contentWidth * (fromLeft ? 0.5f : -0.5f);
			Vector3 p = _thisRect.localPosition;
			p.x = offset;
			_thisRect.localPosition = p;

			// torch the content so that it doesn't scroll
			p		= _initialContentPosition;
			p.x		-= offset;
			_contentRoot.localPosition = p;
			
		}

		/// <summary>
		/// Inverts the turn easing: it returns the time t at which ease(t) * width equals distance.
		/// A continued drag can then start from the matching point of the curve. The starting guess
		/// is linear, and a bracketed bisection-style refinement stops after 30 iterations or once
		/// it is within 0.001.
		/// </summary>
		private float EstimateTime(float distance)
		{
			float x = distance / _contentWidth * _turnTime;	// guess a solution based on straight line

			Method fn = Easing.GetFunction(_pageTurnEaseFunc, _pageTurnEaseType);

			// now refine the solution by bisection (from Numerical Recipes in C) //NOTE: I made some changes to this from the original code.
			// we're looking for f(t) = d
			
			float x0 = 0f;
			float x1 = _turnTime;
			float f_x0 = fn(x0, _turnTime, 0f, 1f) * _contentWidth - distance;
			float f_x1 = fn(x1, _turnTime, 0f, 1f) * _contentWidth - distance;

			// The refinement needs the sign to change between 0 and _turnTime. If it does not, the
			// result is an end point that is exactly on target, or else the linear guess.
			if((0 < f_x0 && 0 > f_x1) || (0 > f_x0 && 0 < f_x1))
			{
				// bracketed case, we're good
				
				const int MaxIter = 30;
				for(int ii = 0; MaxIter > ii; ++ii)
				{
					float xc		= 0.5f * (x0 + x1);
					float f_xc		= fn(xc, _turnTime, 0f, 1f) * _contentWidth - distance;
					// When D is near zero, the step below would divide by it, so the loop stops.
					float D			= Mathf.Sqrt(f_xc * f_xc - f_x0 * f_x1);
					
					if(Mathf.Approximately(D, 0f))
					{
						break;
					}
					
					float newX		= xc + (xc - x0) * ((f_x0 >= f_x1 ? 1f : -1f) * f_xc / D);

					if(Mathf.Abs(newX - x) <= 0.001f)
					{
						break;
					}
					
					x				= newX;
					float f_x		= fn(newX, _turnTime, 0f, 1f) * _contentWidth - distance;
												
					if(Mathf.Approximately(f_x, 0f))
					{
						break;
					}
					
					// update bisection bounds based on new value
					if(0f > Mathf.Sign(f_xc) * Mathf.Sign(f_x))
					{
						x0		= xc;
						f_x0	= f_xc;
						x1		= x;
						f_x1	= f_x;
					}
					else if(0f > Mathf.Sign(f_x0) * Mathf.Sign(f_x))
					{
						x1		= x;
						f_x1	= f_x;
					}
					else if(0f > Mathf.Sign(f_x1) * Mathf.Sign(f_x))
					{
						x0		= x;
						f_x0	= f_x;
					}
					else
					{
						Debug.LogError("Convergence failure");
					}

					if(Mathf.Abs(x1 - x0) <= 0.001f)
					{
						break;
					}
				}
			}
			else
			{
				if(Mathf.Approximately(f_x0, 0f)) x = x0;
				else if(Mathf.Approximately(f_x1, 0f)) x = x1;
				else Debug.LogErrorf("Solution is not bracketed within interval. Desired solution for fn_({0},{1}) = {2}", _pageTurnEaseFunc, _pageTurnEaseType, distance);
			}
			
			return x;
		}
		
		public void PeekShow(bool fromLeft, float distance)
		{
			// A drag of 300 on a page 1000 wide shows 30% of the incoming page. Distances beyond
			// the width clamp to 1.
			float	wipeFraction	= Mathf.Clamp01(distance / _contentWidth);

			ApplyWipe(!fromLeft, wipeFraction);
		}

		public void WipeShow(bool fromLeft, float startDistance, Action<MaskPageSpread> onShow)
		{
			float startTime = EstimateTime(startDistance);
			
			StartCoroutine(DoWipeShow(fromLeft, startTime, onShow));
		}
		
		/// <summary>
		/// When a wiper is present, its animated _wipeAmount drives the wipe and startTime is not
		/// used. Otherwise the easing curve runs from startTime. In both cases the page ends fully
		/// shown before onShow, which must not be null.
		/// </summary>
		private IEnumerator DoWipeShow(bool fromLeft, float startTime, Action<MaskPageSpread> onShow)
		{
			// if this is still playing an animation from where it was hid, wait until it's done
			if(null != _wiper)
			{
				float timer = 0.0f;
				while(!_wiper.Idle)
				{
					ApplyWipe(!fromLeft, _wiper._wipeAmount);
					timer += Time.deltaTime;
					yield return null;
				}
			}
			else
			{
				Method fn 		= Easing.GetFunction(_pageTurnEaseFunc, _pageTurnEaseType);
				float timer		= startTime;
				while(_turnTime > timer)
				{
					timer			+= Time.deltaTime;
					float progress01 = fn(timer, _turnTime, 0f, 1f);
					ApplyWipe(!fromLeft, progress01);

					yield return null;
				}
			}
			
			// Forces the exact end state, since the last eased frame can stop short of 1.
			ApplyWipe(!fromLeft, 1f);

			// wait until the wiper is idle before firing the show callback
			if(null != _wiper)
			{
				while(!_wiper.Idle)
				{
					yield return null;
				}
			}
					
			onShow(this);
		}

		public void PeekHide(bool fromLeft, float distance)
		{
			float	wipeFraction	= Mathf.Clamp01(1f - distance / _contentWidth);

			ApplyWipe(fromLeft, wipeFraction);
		}

		public void WipeHide(bool fromLeft, float startDistance, Action<MaskPageSpread> onHide)
		{
			float startTime = EstimateTime(startDistance);
			StartCoroutine(DoWipeHide(fromLeft, startTime, onHide));
		}

		/// <summary>
		/// Mirrors DoWipeShow, with the wipe amount inverted so the page shrinks to nothing before
		/// onHide.
		/// </summary>
		private IEnumerator DoWipeHide(bool fromLeft, float startTime, Action<MaskPageSpread> onHide)
		{
			// clear out any lingering badges
			foreach(KeyValuePair<MaskStamp, string> element in _newStamps)
			{
				MaskStamp stamp = element.Key;
				stamp.HideNewBadge(true);
			}
			
			if(null != _wiper)
			{
				float timer = 0.0f;
				while(!_wiper.Idle)
				{
					ApplyWipe(fromLeft, 1f - _wiper._wipeAmount);
					timer += Time.deltaTime;
					yield return null;
				}
			}
			else
			{
				Method fn		= Easing.GetFunction(_pageTurnEaseFunc, _pageTurnEaseType);
				float timer		= startTime;

				while(_turnTime > timer)
				{
					timer += Time.deltaTime;
					float progress01 = 1f - fn(timer, _turnTime, 0f, 1f);
				
					ApplyWipe(fromLeft, progress01);

					yield return null;
				}
			}

			ApplyWipe(fromLeft, 0f);

			// wait until the wiper is idle before firing the hidden callback
			if(null != _wiper)
			{
				while(!_wiper.Idle)
				{
					yield return null;
				}
			}
					
			onHide(this);
		}

		private void EnableSpread(Spread spread, bool enable)
		{
			spread._root.SetActive(enable);
		}

		private void ConfigureSpread(Spread spread, Constants.MaskCollection collection, int offset, int total)
		{
			PlayerProfile profile = PlayerProfile.instance;
			// background
			spread._titleBackground.color = collection.collectionBackgroundColour;
			if(null != spread._titleFiller)
			{
				spread._titleFiller.color = collection.collectionBackgroundColour;
			}
			
			// text
			spread._title.text	= collection.description;
			// Shows the 1-based position, for example "3/12".
			spread._count.text	= string.Format("{0}/{1}", offset + 1, total);
			
			// masks stamps
			List<Constants.ThiefMask> masks	= collection.masks;
			List<Vector3> offsets			= collection.offsets;
			// Masks beyond six are not shown; the unused stamp slots are hidden below.
			int num = Mathf.Min(MaxMasks, masks.Count);

			for(int ii = 0; ii < num; ++ii)
			{
				Constants.ThiefMask mask		= masks[ii];
				MaskStamp stamp					= spread._stamps[_fillOrder[ii]];
				stamp.gameObject.SetActive(true);

				int itemsAvailable				= profile.GetAvailableItems(mask);

				// it's possible that the offset list is shorter than the masks list, be defensive
				Vector3 offsetParameters		= offsets.Count > ii ? offsets[ii] : Vector3.zero;
				stamp.Configure(mask, offsetParameters, itemsAvailable, OnStampClicked);
				
				// add a tag for new masks that the player doesn't have yet (value 0 indicates mask is present and not seen)
				bool newMask = false;
				if(null != PlayerProfile.instance.GadgetsSeen)
				{
					int quantity;
					// A new mask is one that has an entry in GadgetsSeen with the value 0. A
					// missing entry is not counted as new.
					newMask = PlayerProfile.instance.GadgetsSeen.TryGetValue(mask.productID, out quantity) && 0 == quantity;
				}
				
				if(newMask)
				{
					// The current count becomes the badge delay index, so the badges appear one
					// after another in fill order.
					stamp.ShowNewBadge(_newStamps.Count);
					_newStamps.Add(stamp, mask.productID);
				}
				else
				{
					// in case the page is recycled
					stamp.HideNewBadge(true);
				}
			}

			for(int ii = num; ii < MaxMasks; ++ii)
			{
				MaskStamp stamp = spread._stamps[_fillOrder[ii]];
				stamp.gameObject.SetActive(false);
			}
			
			// achievement
			spread._achievementButton.Configure(collection, OnClickCollectAchievementReward);
			
			// finalise
			EnableSpread(spread, true);
		}

		private void OnClickCollectAchievementReward(MaskAchievementButton button)
		{
			AchievementMessage pendingReward = button.RewardMessage;

			// Currency and the button refresh whether or not err is set.
			PlayerProfile.ClaimItemsResponse callback = delegate(string err, Dictionary<string,ParseNode> res)
			{
				MetaAnalytics.OnClaimReward(pendingReward);

				button.UpdateAchievementStatus();
				Core.instance._navBars.UpdateCurrency(true);
			};

			PlayerProfile profile = PlayerProfile.instance;
			profile.ClaimItems(button.RewardMessage, callback);
		}

		private void OnStampClicked(float duration, MaskStamp stamp)
		{
			// if it has a new badge, mark the mask as seen - so the next time the page is loaded, it won't have the new badge
			string productID;
			// Only the first click on a new stamp records it as seen; the entry is then removed,
			// so the profile is not updated again.
			if(_newStamps.TryGetValue(stamp, out productID))
			{
				PlayerProfile.instance.SetGadgetSeen(productID, true);
				_newStamps.Remove(stamp);
			}

			stamp.HideNewBadge(false);
			
			if(null != OnStampSelected)
			{
				OnStampSelected(stamp);
			}
		}

		public void OnBeginDrag(PointerEventData eventData)
		{
			_initialDragPos = _currentDragPos	= eventData.position;

			if(null != OnDragBegin)
			{
				OnDragBegin(this);
			}
		}

		public void OnDrag(PointerEventData eventData)
		{
			_currentDragPos		= eventData.position;
		}
		
		public void OnEndDrag(PointerEventData eventData)
		{
			if(null != OnDragEnd)
			{
				OnDragEnd(this);
			}
		}

		/// <summary>
		/// Horizontal drag in screen pixels, positive to the right. It is only meaningful after
		/// OnBeginDrag.
		/// </summary>
		public float GetDragDistance()
		{
			return _currentDragPos.x - _initialDragPos.x;
		}
	}
}
