/*
 * Drives a book-style browser over Constants.MaskCollections: three MaskPageSpread objects (the
 * scene's spread plus two clones) swap roles so one shows the current offset while another wipes
 * in the previous or next spread. Arrow buttons, skip buttons, bookmarks, new-item jumps and
 * horizontal drags all end in GoBack or GoForwards, which wait for both wipe callbacks before
 * swapping spreads and refreshing the controls. Selecting a stamp tries the mask on the vault
 * thief, shows its description and enables equip or sell. Selling goes through a confirmation
 * modal, then a spinner while PlayerProfile processes the sale. Dismissal waits for any turn and
 * wipe to finish.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

using UnityEngine.UI;

namespace DALBEVEL
{
	public class MaskCollectionScreen	:	UiScreen
	{
		/// <summary>
		/// Drag thresholds below are in millimetres; pixel drags are converted with Screen.dpi
		/// before being compared with them.
		/// </summary>
		const float MillimetresPerInch = 25.4f;
		/// <summary>
		/// A drag must reach 5 mm before a peek direction is chosen; once peeking, falling back
		/// under 3.75 mm resolves the peek.
		/// </summary>
		const float MinimumDragDistance = 5f;
		const float ResetDragDistance = 3.75f;

		public Animator _animator = null;
		MaskPageSpread _previousSpread = null;
		public MaskPageSpread _currentSpread = null;
		MaskPageSpread _nextSpread = null;
		/// <summary>
		/// Fraction of the spread's width, clamped to 0..1 in PerformInvoke, that a drag must
		/// exceed to commit a page turn.
		/// </summary>
		public float _turnCommitFraction = 0.06f;
		public float _peekResetScale = 1f;
		public float _minResetSpeed = 10f;
		public GameObject _previousPageControl = null;
		public GameObject _nextPageControl = null;
		public GameObject _previousNewPageControl = null;
		public Badge _previousNewBadge = null;
		public GameObject _nextNewPageControl = null;
		public Badge _nextNewBadge = null;
		public Button _skipToStart = null;
		public Button _skipToEnd = null;
		public Button _equipButton = null;
		public Button _sellButton = null;
		public GameObject _descriptionRoot = null;
		public Text _descriptionContent = null;
		public GameObject _descriptionBonus = null;
		public MaskCollectionBookmark	_bookmarkPrefab = null;
		public Transform _backBookmarksRoot = null;
		public Transform _forwardBookmarksRoot = null;
		public MaskPageWiper _wiper = null;

		bool _attemptingSale = false;
		/// <summary>
		/// _collectionOffset is the index in Constants.MaskCollections of the first collection on
		/// the current spread; _targetOffset holds the destination while a turn runs and is copied
		/// over when it completes.
		/// </summary>
		int _collectionOffset = 0;
		int _targetOffset = 0;
		bool _turningPage = false;
		/// <summary>
		/// Counts finished wipes for the running turn; the turn ends only when both the outgoing
		/// and the incoming spread have reported.
		/// </summary>
		int _turnOperationCount = 0;
		MaskStamp _selectedStamp = null;

		/// <summary>
		/// Drag state machine driven by Update: Deadzone until the drag is long enough, Peek* while
		/// dragging in a direction, Reset* for one frame before returning to Idle.
		/// </summary>
		enum PeekMode
		{
			Idle,
			Deadzone,
			PeekBack,
			PeekForward,
			ResetBack,
			ResetForward
		}

		PeekMode	_peekMode = PeekMode.Idle;
		/// <summary>
		/// Absolute drag of the current peek in pixels; ResolvePeekMode converts it to millimetres.
		/// </summary>
		float _peekParameter = 0f;
		float _commitDragDistance = 0f;
		/// <summary>
		/// Nearest collections with new items behind and ahead of the current spread, found by
		/// UpdateNewButtons and used as jump targets.
		/// </summary>
		Constants.MaskCollection _backNewMaskCollection = null;
		Constants.MaskCollection _forwardNewMaskCollection = null;
		/// <summary>
		/// Handle of the sale confirmation modal, filled by ShowSmallModal and passed back to
		/// DismissSmallModal.
		/// </summary>
		int _saleModal;

		protected void Awake()
		{
			base.Awake();

			_currentSpread.OnStampSelected += OnStampSelected;
			_currentSpread.OnDragBegin += OnDragBegin;
			_currentSpread.OnDragEnd += OnDragEnd;

			// Two clones of the current spread serve as the incoming page for backward and forward
			// turns; the three objects trade places after each turn.
			_previousSpread = CreateSpread();
			_nextSpread = CreateSpread();
		}

		MaskPageSpread CreateSpread()
		{
			// The clone is parented, placed, scaled and rotated like the current spread so it
			// overlaps it exactly, and starts inactive until a turn activates it. Handlers are
			// attached here so selections and drags from any spread reach this screen.
			MaskPageSpread copy = Instantiate(_currentSpread) as MaskPageSpread;
			copy.transform.SetParent(_currentSpread.transform.parent,false);
			copy.transform.localPosition = _currentSpread.transform.localPosition;
			copy.transform.localScale = _currentSpread.transform.localScale;
			copy.transform.localRotation = _currentSpread.transform.localRotation;
			copy.gameObject.SetActive(false);
			copy.OnStampSelected += OnStampSelected;
			copy.OnDragBegin += OnDragBegin;
			copy.OnDragEnd += OnDragEnd;
			return copy;
		}

		protected override void PerformInvoke()
		{
			if(state)
			{
				_animator.speed = state._mecanimSpeed;
			}
			_animator.SetBool(_animIdShow, true);

			// Commit distance in millimetres: a 1000 px wide spread at 254 dpi is 100 mm, and with
			// the default fraction 0.06 a drag must exceed 6 mm to turn.
			float spreadWidth = ConvertToMillimetres(_currentSpread._contentRoot.rect.width);
			_commitDragDistance = Mathf.Clamp01(_turnCommitFraction) * spreadWidth;

			// Opens on the spread holding the first collection with owned masks, or on the first
			// collection if none has any.
			_collectionOffset = ComputeOffsetForCollection(FindFirstCollectionWithEntries());
			_currentSpread.Initialise(Constants.MaskCollections,_collectionOffset);

			UpdateInventoryButtons();
			UpdateNavigationButtons();
			UpdateBookmarks();
			UpdateNewButtons();

			if(vaultThief != null)
			{
				vaultThief.PoseForMaskCollection();
			}
		}

		protected override void PerformDismiss()
		{
			if(state)
			{
				_animator.speed = state._mecanimSpeed;
			}
			_animator.SetBool(_animIdShow, false);

			if(vaultThief != null)
			{
				vaultThief.ResetMask();
				vaultThief.ReturnToIdle();
			}

			if(null != _selectedStamp)
			{
				_selectedStamp.SetSelected(false);
				_selectedStamp = null;
			}

			HideDescription();
		}

		protected override void ResetDismissedComponents()
		{
			StartCoroutine(DoResetDismissedComponents());
		}

		/// <summary>
		/// Consumes the back press only while the sale confirmation is open, closing it; otherwise
		/// returns false.
		/// </summary>
		public override bool OnBackButtonPressed()
		{
			bool usage = false;
			if(_attemptingSale)
			{
				_attemptingSale = false;
				Core.instance.DismissSmallModal(ref _saleModal);
				usage = true;
			}
			return usage;
		}

		public void OnAnimationShown()
		{
			OnInvoked();
		}

		public void OnAnimationHidden()
		{
			ResetDismissedComponents();
		}

		IEnumerator DoResetDismissedComponents()
		{
			// Resets the button animators, waits 0.1 s, then polls each frame until no turn is
			// running and the wiper is idle before reporting the screen as dismissed.
			_equipButton.gameObject.GetComponent<Animator>().SetTrigger("Reset");
			_sellButton.gameObject.GetComponent<Animator>().SetTrigger("Reset");
			yield return new WaitForSeconds(0.1f);
			while(_turningPage || !IsWipeCompleted())
			{
				yield return null;
			}	
			OnDismissed();
		}

		public void OnPrevious()
		{
			if(CanGoBack())
			{
				GoBack(0f,GetPreviousPageOffset());
			}
		}

		public void OnNext()
		{
			if(CanGoForwards())
			{
				GoForwards(0f,GetNextPageOffset());
			}
		}

		public void OnJumpToBeginning()
		{
			// Offset 0 is the first spread; the check avoids a turn when it is already shown.
			if(_collectionOffset != 0 && CanGoBack())
			{
				GoBack(0f,0);
			}
		}

		public void OnJumpToEnd()
		{
			List<Constants.MaskCollection> collections = Constants.MaskCollections;
			// The last spread is the one containing the final collection, which can start before
			// the last index when that collection shares a spread with the one before it.
			int finalOffset = ComputeOffsetForCollection(collections[collections.Count-1]);
			if(finalOffset != _collectionOffset && CanGoForwards())
			{
				GoForwards(0f,finalOffset);
			}
		}

		/// <summary>
		/// Returns the first collection with at least one owned mask, falling back to the first
		/// collection; the list is expected to be non-empty.
		/// </summary>
		Constants.MaskCollection FindFirstCollectionWithEntries()
		{
			List<Constants.MaskCollection> collections = Constants.MaskCollections;
			Constants.MaskCollection result = collections[0];
			for(int i=0,count=collections.Count; i<count; ++i)
			{
				Constants.MaskCollection collection = collections[i];
				if(0 < collection.CountOwnedMasks())
				{
					result = collection;
					break;
				}
			}
			return result;
		}

		/// <summary>
		/// Maps a collection to the index of the first collection on its spread. A Double
		/// collection starts its own spread. Otherwise the walk steps two indices past each Single
		/// collection and one past any other, stopping at the step that reaches or passes the
		/// target. Example with Single A, Single B, Double C: B gives 0 because stepping from A
		/// jumps to 2, past index 1; C gives 2.
		/// </summary>
		int ComputeOffsetForCollection(Constants.MaskCollection target)
		{
			int spreadOffset = 0;
			List<Constants.MaskCollection> collections = Constants.MaskCollections;
			int collectionIndex = collections.IndexOf(target);
			if(target.spreadType == Constants.SpreadType.Double)
			{
				spreadOffset = collectionIndex;
			}
			else
			{
				for(int priorIndex=0,priorCount=collections.Count; priorIndex<priorCount; )
				{
					if(priorIndex == collectionIndex)
					{
						spreadOffset = priorIndex;
						break;
					}
					Constants.MaskCollection priorCollection = collections[priorIndex];
					int priorIndexNext = priorIndex + (priorCollection.spreadType == Constants.SpreadType.Single ? 2 : 1);
					if(priorIndexNext > collectionIndex)
					{
						spreadOffset = priorIndex;
						break;
					}
					priorIndex = priorIndexNext;
				}
			}
			return spreadOffset;
		}

		/// <summary>
		/// How many collection indices the current spread covers: one for a Double collection, two
		/// otherwise.
		/// </summary>
		int GetPageTurnOffset()
		{
			Constants.MaskCollection currentCollection = Constants.MaskCollections[_collectionOffset];
			return (currentCollection.spreadType == Constants.SpreadType.Double) ? 1 : 2;
		}

		int GetPreviousPageOffset()
		{
			// At the first spread -1 marks that there is nothing before; CanGoBack rejects
			// negative targets.
			return (0 < _collectionOffset) ? ComputeOffsetForCollection(Constants.MaskCollections[_collectionOffset - 1]) : -1;
		}

		int GetNextPageOffset()
		{
			return _collectionOffset + GetPageTurnOffset();
		}

		/// <summary>
		/// Without a wiper there is nothing to wait for, so the wipe counts as done.
		/// </summary>
		bool IsWipeCompleted()
		{
			bool result = true;
			if(null != _wiper)
			{
				result = _wiper.Idle;
			}
			return result;
		}

		bool CanGoBack()
		{
			int targetOffset = GetPreviousPageOffset();
			// Turning back goes to the spread that shows the collection just before the current
			// offset, so it is refused only at offset 0.
			return (!_turningPage) && (0 <= targetOffset)
				&& IsWipeCompleted();
		}

		bool CanGoForwards()
		{
			List<Constants.MaskCollection> collections = Constants.MaskCollections;
			// Forward is allowed only when the index just after the current spread still exists in
			// the list.
			int targetOffset = _collectionOffset + GetPageTurnOffset();
			return (!_turningPage) && (collections.Count > targetOffset)
				&& IsWipeCompleted();
		}

		void ActivatePreviousSpread(int targetOffset)
		{
			_previousSpread.gameObject.SetActive(true);
			_previousSpread.Initialise(Constants.MaskCollections,targetOffset);
		}

		void ActivateNextSpread(int targetOffset)
		{
			_nextSpread.gameObject.SetActive(true);
			_nextSpread.Initialise(Constants.MaskCollections,targetOffset);
		}

		void GoBack(float startDistance,int targetOffset)
		{
			// _turningPage locks navigation until both wipe callbacks arrive, and the description
			// and bookmarks stay hidden meanwhile. The outgoing spread wipes out while the
			// previous spread, initialised at the target offset, wipes in, both starting at
			// startDistance.
			_turningPage = true;
			_turnOperationCount = 0;
			HideDescription();
			HideBookmarks();
			if(null != _wiper)
			{
				_wiper.GoBackward();
			}
			_currentSpread.WipeHide(true,startDistance,OnTurnBackCompleted);
			_targetOffset = targetOffset;
			ActivatePreviousSpread(targetOffset);
			_previousSpread.WipeShow(true,startDistance,OnTurnBackCompleted);
		}

		void OnTurnBackCompleted(MaskPageSpread spread)
		{
			++_turnOperationCount;
			// Only the second completion finishes the turn: the hidden spread is deactivated and
			// moved into the previous slot for reuse, the offset becomes the target, and all
			// controls are refreshed for the new spread.
			if(_turnOperationCount == 2)
			{
				_turningPage = false;
				_collectionOffset = _targetOffset;
				_currentSpread.gameObject.SetActive(false);
				MaskPageSpread temp = _currentSpread;
				_currentSpread = _previousSpread;
				_previousSpread = temp;
				ClearStampSelection();
				UpdateNavigationButtons();
				UpdateInventoryButtons();
				UpdateBookmarks();
				UpdateNewButtons();
			}
		}

		/// <summary>
		/// Mirror of GoBack using the next spread and forward wipes.
		/// </summary>
		void GoForwards(float startDistance,int targetOffset)
		{
			_turningPage = true;
			_turnOperationCount = 0;
			HideDescription();
			HideBookmarks();
			if(null != _wiper)
			{
				_wiper.GoForwards();
			}
			_currentSpread.WipeHide(false,startDistance,OnTurnForwardsCompleted);
			_targetOffset = targetOffset;
			ActivateNextSpread(targetOffset);
			_nextSpread.WipeShow(false,startDistance,OnTurnForwardsCompleted);
		}

		void OnTurnForwardsCompleted(MaskPageSpread spread)
		{
			++_turnOperationCount;
			// Same two-callback completion as OnTurnBackCompleted, swapping with the next spread
			// instead.
			if(_turnOperationCount == 2)
			{
				_turningPage = false;
				_collectionOffset = _targetOffset;
				_currentSpread.gameObject.SetActive(false);
				MaskPageSpread temp = _currentSpread;
				_currentSpread = _nextSpread;
				_nextSpread = temp;
				ClearStampSelection();
				UpdateNavigationButtons();
				UpdateInventoryButtons();
				UpdateBookmarks();
				UpdateNewButtons();
			}
		}

		/// <summary>
		/// Deselects the stamp, takes the tried-on mask off the thief and hides the description.
		/// </summary>
		void ClearStampSelection()
		{
			if(null != _selectedStamp)
			{
				_selectedStamp.SetSelected(false);
				_selectedStamp = null;
			}
			if(vaultThief != null)
			{
				vaultThief.ResetMask();
			}
			HideDescription();
		}

		void OnStampSelected(MaskStamp stamp)
		{
			// Tapping the selected stamp again clears the selection. A stamp with no owned
			// quantity is never selected or tried on; tapping it only hides the description.
			if(stamp == _selectedStamp)
			{
				ClearStampSelection();
			}
			else
			{
				if(null != _selectedStamp)
				{
					_selectedStamp.SetSelected(false);
				}
				if(0 < stamp.Quantity)
				{
					stamp.SetSelected(true);
					_selectedStamp = stamp;
					if(vaultThief != null)
					{
						vaultThief.TryOnMask(stamp.Mask);
					}
					ShowDescription(stamp);
				}
				else
				{
					HideDescription();
				}
			}
			UpdateInventoryButtons();
		}

		void ShowDescription(MaskStamp stamp)
		{
			_descriptionRoot.SetActive(true);
			Transform myTransform = _descriptionRoot.transform;
			RectTransform attach = stamp._descriptionAttach;
			// Moves the description panel to the stamp's attach point while keeping the panel's
			// own z.
			Vector3 pos = attach.position;
			pos.z = myTransform.position.z;
			myTransform.position = pos;
			_descriptionContent.text = stamp.Mask.description;
			// The bonus element is shown only when the mask's dodgeAdrenaline is above 1.
			_descriptionBonus.SetActive((1f < stamp.Mask.dodgeAdrenaline));
		}

		void HideDescription()
		{
			_descriptionRoot.SetActive(false);
		}

		void UpdateNavigationButtons()
		{
			// Page arrows are hidden and skip buttons disabled whenever a turn in that direction
			// would be refused.
			bool canGoBack = CanGoBack();
			bool canGoForwards = CanGoForwards();
			_previousPageControl.SetActive(canGoBack);
			_nextPageControl.SetActive(canGoForwards);
			_skipToStart.interactable = canGoBack;
			_skipToEnd.interactable = canGoForwards;
		}

		void HideBookmarks()
		{
			int childCount = _backBookmarksRoot.childCount;
			for(int index=0; index<childCount; ++index)
			{
				Transform child = _backBookmarksRoot.GetChild(index);
				child.gameObject.SetActive(false);
			}
			childCount = _forwardBookmarksRoot.childCount;
			for(int index=0; index<childCount; ++index)
			{
				Transform child = _forwardBookmarksRoot.GetChild(index);
				child.gameObject.SetActive(false);
			}
		}

		/// <summary>
		/// Deactivates every child of root.
		/// </summary>
		void FillBookmarks(Transform root,int start,int end,bool backwards)
		{
			int forwardCount = root.childCount;
			for(int index=0; index<forwardCount; ++index)
			{
				Transform child = root.GetChild(index);
				child.gameObject.SetActive(false);
			}
		}

		/// <summary>
		/// Bookmark jumps use the same direction checks as normal turns and skip a turn to the
		/// spread already shown.
		/// </summary>
		void OnClickBackBookmark(MaskCollectionBookmark bookmark)
		{
			if(CanGoBack())
			{
				int offset = ComputeOffsetForCollection(bookmark.Collection);
				if(offset != _collectionOffset)
				{
					GoBack(0f,offset);
				}
			}
		}

		void OnClickForwardBookmark(MaskCollectionBookmark bookmark)
		{
			if(CanGoForwards())
			{
				int offset = ComputeOffsetForCollection(bookmark.Collection);
				if(offset != _collectionOffset)
				{
					GoForwards(0f,offset);
				}
			}
		}

		void UpdateBookmarks()
		{
			FillBookmarks(_backBookmarksRoot,0,_collectionOffset,true);
			FillBookmarks(_forwardBookmarksRoot,_collectionOffset + GetPageTurnOffset(),Constants.MaskCollections.Count,false);
		}

		/// <summary>
		/// Searches from start towards end for the first collection with a new item. Both bounds
		/// are clamped to 0..Count; when start is not above end the search runs upward and excludes
		/// end, otherwise it runs downward and includes end. Returns null when nothing matches.
		/// </summary>
		Constants.MaskCollection FindCollectionWithNewMasks(int start,int end)
		{
			Constants.MaskCollection result = null;
			List<Constants.MaskCollection> collections = Constants.MaskCollections;
			start = Mathf.Clamp(start,0,collections.Count);
			end = Mathf.Clamp(end,0,collections.Count);
			if(start <= end)
			{
				for(int i=start; i<end; ++i)
				{
					Constants.MaskCollection collection = collections[i];
					if(collection.ContainsNewItem())
					{
						result = collection;
						break;
					}
				}
			}
			else
			{
				for(int i=start; i>=end; --i)
				{
					Constants.MaskCollection collection = collections[i];
					if(collection.ContainsNewItem())
					{
						result = collection;
						break;
					}
				}
			}
			return result;
		}

		void UpdateNewButtons()
		{
			// The backward search runs from the collection just before the current spread down
			// towards index 0, so the nearest match is found first.
			_backNewMaskCollection = FindCollectionWithNewMasks(_collectionOffset-1,0);
			bool found = (null != _backNewMaskCollection);
			_previousNewPageControl.SetActive(found);
			if(null != _previousNewBadge)
			{
				if(found)
				{
					_previousNewBadge.Show();
				}
				else
				{
					_previousNewBadge.Hide();
				}
			}
			// The forward search starts just past the last collection on the current spread.
			_forwardNewMaskCollection = FindCollectionWithNewMasks(_collectionOffset + GetPageTurnOffset(),Constants.MaskCollections.Count);
			found = (null != _forwardNewMaskCollection);
			_nextNewPageControl.SetActive(found);
			if(null != _nextNewBadge)
			{
				if(found)
				{
					_nextNewBadge.Show();
				}
				else
				{
					_nextNewBadge.Hide();
				}
			}
		}

		/// <summary>
		/// Jumps to the spread holding the collection found by the last UpdateNewButtons call.
		/// </summary>
		public void OnClickPreviousNewCollection()
		{
			if(CanGoBack())
			{
				int offset = ComputeOffsetForCollection(_backNewMaskCollection);
				if(offset != _collectionOffset)
				{
					GoBack(0f,offset);
				}
			}
		}

		public void OnClickNextNewCollection()
		{
			if(CanGoForwards())
			{
				int offset = ComputeOffsetForCollection(_forwardNewMaskCollection);
				if(offset != _collectionOffset)
				{
					GoForwards(0f,offset);
				}
			}
		}

		/// <summary>
		/// Returns true only when the profile's achievement messages include one whose
		/// AchievementID equals the collection's achievement id; empty or missing messages, or a
		/// collection without an achievement, give false.
		/// </summary>
		bool IsRewardAvailable(Constants.MaskCollection collection)
		{
			bool result = true;
			Dictionary<int,AchievementMessage> awards = PlayerProfile.instance.AchievementMessages;
			if(null != awards && 0 < awards.Count)
			{
				Constants.Achievement achievement = collection.achievement;
				if(null == achievement)
				{
					Debug.LogFormat("*** MASK COLLECTION: {0} no achievement",collection.id);
					return false;
				}
				foreach(KeyValuePair<int,AchievementMessage> amsg in awards)
				{
					AchievementMessage message = amsg.Value;
					if(message.AchievementID == achievement.id)
					{
						result = false;
						break;
					}
				}
			}
			return !result;
		}

		void UpdateInventoryButtons()
		{
			// equippedMaskCount is 1 when the selected stamp's mask is the equipped one, so that
			// copy can't be sold: with quantity 1 and equipped, sell is disabled; with quantity 2
			// it stays enabled. Equip needs an owned mask that isn't already equipped.
			Constants.Commodity equippedMask = PlayerProfile.instance.mask.commodity;
			int equippedMaskCount = 0;
			if(null != _selectedStamp)
			{
				if((Constants.Commodity)_selectedStamp.Mask == equippedMask)
				{
					equippedMaskCount = 1;
				}
			}
			_sellButton.interactable = (null != _selectedStamp) && (equippedMaskCount < _selectedStamp.Quantity);
			_equipButton.interactable = (null != _selectedStamp) && (0 < _selectedStamp.Quantity) && (equippedMask != (Constants.Commodity)_selectedStamp.Mask);
		}

		void OnDragBegin(MaskPageSpread spread)
		{
			// Only a drag on the visible spread starting from Idle arms the peek; drags during an
			// active peek or on other spreads are ignored.
			if(spread == _currentSpread && PeekMode.Idle == _peekMode)
			{
				_peekMode = PeekMode.Deadzone;
				_peekParameter = 0f;
			}
		}

		void OnDragEnd(MaskPageSpread spread)
		{
			if(spread == _currentSpread)
			{
				ResolvePeekMode();
			}
		}

		static float ConvertToPixels(float mm)
		{
			// pixels = mm * dpi / 25.4, so 5 mm at 254 dpi is 50 px.
			float invInchesPerMillimeter = Screen.dpi / MillimetresPerInch;
			return mm * invInchesPerMillimeter;
		}

		static float ConvertToMillimetres(float pixels)
		{
			// mm = pixels * 25.4 / dpi, so 652 px at 326 dpi is 50.8 mm.
			float millimetresPerInch = MillimetresPerInch / Screen.dpi;
			return pixels * millimetresPerInch;
		}

		protected void Update()
		{
			// Drag input is ignored while a turn plays, so the peek mode stays where it was.
			if(_turningPage)
			{
				return;
			}

			float drag = _currentSpread.GetDragDistance();
			float dragMm = Mathf.Abs(ConvertToMillimetres(drag));

			switch(_peekMode)
			{
				case PeekMode.Deadzone:
				{
					if(MinimumDragDistance <= dragMm)
					{
						// A positive drag peeks back and a negative one forward; InitialisePeek
						// drops to Idle if that direction is refused.
						_peekMode = (0f < drag) ? PeekMode.PeekBack : PeekMode.PeekForward;
						InitialisePeek();
						UpdatePeekMode(drag);
					}
					break;
				}
				case PeekMode.PeekBack:
				case PeekMode.PeekForward:
				{
					UpdatePeekMode(drag);
					// The peek resolves as soon as the drag shrinks back under 3.75 mm or passes
					// the commit distance, without waiting for the drag to end.
					if(ResetDragDistance > dragMm || _commitDragDistance < dragMm)
					{
						ResolvePeekMode();
					}
					break;
				}
				case PeekMode.ResetBack:
				case PeekMode.ResetForward:
				{
					UpdateResetPeek();
					break;
				}
				default:
					break;
			}
		}

		void InitialisePeek()
		{
			switch(_peekMode)
			{
				case PeekMode.PeekBack:
				{
					if(!CanGoBack())
					{
						_peekMode = PeekMode.Idle;
					}
					break;
				}
				case PeekMode.PeekForward:
				{
					if(!CanGoForwards())
					{
						_peekMode = PeekMode.Idle;
					}
					break;
				}
				default:
					break;
			}
		}

		void UpdatePeekMode(float drag)
		{
			_peekParameter = Mathf.Abs(drag);
			ApplyPeekParameter();
		}

		void ApplyPeekParameter()
		{
		}

		void ResolvePeekMode()
		{
			// Past the commit distance the turn starts and the mode returns to Idle. Otherwise a
			// Peek mode becomes its Reset mode, which UpdateResetPeek returns to Idle on the next
			// Update. Other modes are left unchanged.
			float peekMm = ConvertToMillimetres(_peekParameter);
			if(peekMm > _commitDragDistance)
			{
				switch(_peekMode)
				{
					case PeekMode.PeekBack:
						GoBack(0f,GetPreviousPageOffset());
						break;
					case PeekMode.PeekForward:
						GoForwards(0f,GetNextPageOffset());
						break;
					default:
						break;
				}
				_peekMode = PeekMode.Idle;
			}
			else
			{
				switch(_peekMode)
				{
					case PeekMode.PeekBack:
					{
						_peekMode = PeekMode.ResetBack;
						break;
					}
					case PeekMode.PeekForward:
					{
						_peekMode = PeekMode.ResetForward;
						break;
					}
					default:
						break;
				}
			}
		}

		void UpdateResetPeek()
		{
			_peekMode = PeekMode.Idle;
		}

		public void OnEquipSelected()
		{
			// Equip acts only while the screen's show flag is set; it then updates the profile's
			// mask and refreshes the spread and buttons.
			if(_animator.GetBool(UiScreen._animIdShow))
			{
				PlayerProfile.instance.SetThiefMask((Constants.Commodity)_selectedStamp.Mask);
				_currentSpread.UpdateSpreadState();
				UpdateNavigationButtons();
				UpdateInventoryButtons();
			}
		}

		public void OnSellSeleced()
		{
			AttemptSellSelected(_selectedStamp.Mask);
		}

		public void AttemptSellSelected(Constants.ThiefMask commodity)
		{
			if(null != (Constants.Commodity)commodity)
			{
				// Set before the modal is shown so the back button can close it.
				_attemptingSale = true;
				// The sell value is the rounded vanity bundle cost times the global resale factor,
				// e.g. 200 * 0.5 = 100. Each bundle holding exactly one of this mask overwrites
				// the value, and the loop stops at the first such bundle with a non-default
				// payment model.
				int sellValue = 0;
				IList<Constants.ProductBundle> vanities = Constants.FindBundles(Constants.BundleType.Vanity);
				for(int v=0,vcount=vanities.Count; v<vcount; ++v)
				{
					Constants.ProductBundle bundle = vanities[v];
					if(1 == bundle.GetQuantity(commodity))
					{
						sellValue = Mathf.RoundToInt(bundle.baseCost * Constants.GameGlobals.resaleValue);
						if(default(Constants.PaymentModel) != bundle.paymentModel)
						{
							break;
						}
					}
				}
				ModalParams mp =  new ModalParams();
				mp.Type = ModalType.Message;
				mp.Value = sellValue;
				mp.Title = TextBible.instance.GetText("store_text","CONFIRM_SALE_TITLE");
				mp.Message = string.Format(TextBible.instance.GetText("store_text","CONFIRM_SALE_MESSAGE"),commodity.humanReadableID);
				mp.Features = ModalFeature.Yes | ModalFeature.No | ModalFeature.CashValue;
				mp.OnPositveAction = OnConfirmSale;
				mp.OnNegativeAction = OnRefuseSale;
				Core.instance.ShowSmallModal(out _saleModal, mp);
			}
		}

		void OnConfirmSale()
		{
			int modal;
			ModalParams mp = new ModalParams();
			mp.Type = ModalType.Status;
			mp.Features = ModalFeature.Spinner;
			mp.Message = TextBible.instance.GetText("general_text","COMMUNICATING");
			Core.instance.ShowSmallModal(out modal,mp);
			// The confirmation is finished here, so back presses no longer target the sale modal
			// while the spinner is up.
			_attemptingSale = false;
			PlayerProfile.instance.SellItem(_selectedStamp.Mask.productID,1,delegate(string error) 
			{ 
				// In the callback the spinner closes, the spread and buttons refresh, the
				// selection clears once no copies remain, and the currency display updates.
				Core.instance.DismissSmallModal(ref modal);
				_currentSpread.UpdateSpreadState();
				UpdateInventoryButtons();
				if(1 > _selectedStamp.Quantity)
				{
					ClearStampSelection();
				}
				Core.instance._navBars.UpdateCurrency(true);
				return;
			});
		}

		void OnRefuseSale()
		{
			// Clears the pending-sale flag and closes the confirmation modal.
			_attemptingSale = false;
			Core.instance.DismissSmallModal(ref _saleModal);
		}
	}
}
