/*
 * Base for store cells. It forwards pointer events from a ClickableDuration to callbacks that
 * subclasses supply through Configure, passing the hold time in seconds. It also tracks selection,
 * a new badge, a loaded sprite, and a purchase celebration object that stays visible until every
 * overlapping celebration has timed out. Subclasses implement OnSpriteLoaded and CanPurchase.
 */
using UnityEngine;

namespace DALBEVEL {
  [RequireComponent(typeof(ClickableDuration))]
  public abstract class Cell : MonoBehaviour {
    public GameObject selected;
    public Badge newBadge;
    public GameObject purchaseCelebration;

    private int purchaseCelebrationCount;
    /// <summary>
    /// Invoke finds the celebration methods by these names, so renaming either method means
    /// changing its string too.
    /// </summary>
    private static readonly string BeginPurchaseCelebrationName = "BeginPurchaseCelebration";
    private static readonly string FinishPurchaseCelebrationName = "FinishPurchaseCelebration";

    public float purchaseCelebrationDelay = 0.5f;
    public float purchaseCelebrationTimeout = 5f;

    private bool _isSelected;
    private CellAction _onDown;
    private CellAction _onUp;
    private CellAction _onClick;

    private ClickableDuration _clickable;

    public Sprite contentSprite { get; private set; }

    public Constants.Commodity commodity { get; private set; }
    public Constants.SalesGroup salesGroup { get; private set; }

    public bool isSelected {
      get { return _isSelected; }
    }

    public float timeHeld {
      get { return _clickable.heldTime; }
    }

    protected void OnEnable() {
      if (purchaseCelebration != null) {
        purchaseCelebration.SetActive(false);
      }

      purchaseCelebrationCount = 0;
    }

    /// <summary>
    /// Each purchase adds to the count and schedules its own show after the delay. With two
    /// purchases 1 s apart and default timings, the object appears at 0.5 s and hides only when the
    /// second finish runs at 6.5 s.
    /// </summary>
    public void CelebratePurchase() {
      if (purchaseCelebration != null) {
        purchaseCelebrationCount++;
        Invoke(BeginPurchaseCelebrationName, purchaseCelebrationDelay);
      }
    }

    public void BeginPurchaseCelebration() {
      purchaseCelebration.SetActive(true);
      Invoke(FinishPurchaseCelebrationName, purchaseCelebrationTimeout);
    }

    public void FinishPurchaseCelebration() {
      // The count is floored at zero, so an extra finish leaves it at zero and hides the object.
      if ((purchaseCelebrationCount = Mathf.Max(0, purchaseCelebrationCount - 1)) == 0) {
        purchaseCelebration.SetActive(false);
      }
    }

    protected virtual void Start() {
      _clickable = GetComponent<ClickableDuration>();
      // A subclass that overrides Start must call this base version, or pointer events are not
      // forwarded.
      _clickable.OnClick = OnClick;
      _clickable.OnDown = OnPointerDown;
      _clickable.OnUp = OnPointerUp;
    }

    protected void Configure(Constants.Commodity c, Constants.SalesGroup s, CellAction onDown, CellAction onUp, CellAction onClick) {
      commodity = c;
      salesGroup = s;
      _onDown = onDown;
      _onUp = onUp;
      _onClick = onClick;
      selected.SetActive(false);
    }

    protected void LoadSprite(string name) {
      // The loaded name is ignored. The sprite is stored before the subclass is told, so
      // contentSprite is already set inside OnSpriteLoaded.
      Core.instance.LoadSprite(name, (sname, sprite) => {
        contentSprite = sprite;
        OnSpriteLoaded(sprite);
      });
    }

    protected abstract void OnSpriteLoaded(Sprite sprite);

    public abstract bool CanPurchase();

    public void SetSelected(bool isSelected) {
      selected.SetActive(isSelected);
      _isSelected = isSelected;
    }

    public void ShowNewBadge(int delayIndex) {
      newBadge.Show(delayIndex);
    }

    public void HideNewBadge(bool quick) {
      newBadge.Hide(quick);
    }

    private void OnClick(float duration) {
      if (_onClick != null) {
        _onClick(duration, this);
      }
    }

    private void OnPointerDown() {
      if (_onDown != null) {
        // A press reports zero duration, while a release reports how long the pointer was held.
        _onDown(0.0f, this);
      }
    }

    private void OnPointerUp() {
      if (_onUp != null) {
        _onUp(_clickable.heldTime, this);
      }
    }

    public void ConsumeHold() {
      _clickable.ConsumeHold();
    }
  }
}
