/*
 * Drives a game camera and its composition material. Awake makes a private material instance and
 * starts fully faded and unblurred; Initialise then reads easing curves, speeds and move time from
 * a Definition. Each frame, Update either copies a master camera set by SlaveTo or advances an
 * eased move toward the CameraData given to ExecuteMove, which ends in SnapTo; SnapTo clears both.
 * Fade and blur changes run as coroutines that write shader properties, and a counter lets
 * adjustingFadeBlur report while any of them is running. Shaking is blocked for the length of a
 * move and resumed when it completes.
 */
using UnityEngine;
using System.Collections;

namespace DALBEVEL {
  public class Cameraman : MonoBehaviour {
    public delegate void BlurListener(float blur);

    public enum Mode {
      None,
      Video
    }

    public const float NoFade = 0.0f;
    public const float FullyFaded = 1.0f;

    public const float NoBlur = 0.0f;
    public const float Blurry = 1.0f;

    private const float DefaultClipNear = 0.3f;
    private const float DefaultClipFar = 1000.0f;

    public Mode mode { get; private set; }

    public Rect drawRegion {
      get; set;
    }
    public Vector2 texOffset {
      get; set;
    }
    public float texScale {
      get; set;
    }

    public bool isSlaved {
      get { return null != _master; }
    }

    public bool isMoving {
      get { return null != Target; }
    }

    public float currentMoveTime {
      get { return _moveParameter; }
    }

    /// <summary>
    /// While a move is active this is the Definition's move time, otherwise zero; it ignores a
    /// shot's own move time.
    /// </summary>
    public float movementEndTime {
      get {
        if (null != Target) {
          return _moveTime;
        }

        return 0.0f;
      }
    }

    public bool adjustingFadeBlur {
      get { return 0 < _fadeBlurOpCount; }
    }

    public bool isFaded {
      get { return _currentFade > 0.999f; }
    }

    #region Fields referenced from the inspector
    public Material _compositionMaterial;
    public LayerMask _renderedLayers;
    #endregion

    private int _idFadeLevel;
    private int _idBlurConsts;
    private Vector2 _blurBasis;

    private Easing.Method _fadeEasing;
    private float _fadeSpeed;

    private Easing.Method _blurEasing;
    private float _blurSpeed;

    private Easing.Method _moveEasing;
    private Easing.Method _rotateEasing;
    private Easing.Method _fovEasing;
    private float _moveTime;

    private Material _compositionInstance;
    private float _currentFade;
    private float _currentBlur;
    private System.Action _onFirstFrame;
    private SharedShake _shaker;
    private Camera _master;

    public Camera ownedCamera { get; private set; }

    public Material compositionMaterial {
      get { return _compositionInstance; }
    }

    public BlurListener OnBlurChanged { get; set; }

    protected void Awake() {
      ownedCamera = GetComponent<Camera>();

      _shaker = GetComponent<SharedShake>();

      CancelShaking();

      drawRegion = new Rect(0.0f, 0.0f, 1f, 1f);
      texOffset = Vector2.zero;
      texScale = 1.0f;

      _idFadeLevel = Shader.PropertyToID("_FadeLevel");
      _idBlurConsts = Shader.PropertyToID("_BlurConsts");

      // Each Cameraman edits its own copy, so fade and blur values do not reach the shared
      // material asset.
      _compositionInstance = new Material(_compositionMaterial);
      _compositionInstance.hideFlags = HideFlags.HideAndDontSave;

      // The blur basis is still zero at this point, until Initialise sets it.
      SetFade(FullyFaded);
      SetBlur(NoBlur);
    }

    #region Move to definitions
    /// <summary>
    /// Following initialisation, take into account the active definitions as provided.
    /// </summary>
    public void Initialise(bool sighted, Definition defs) {
      ownedCamera.enabled = sighted;
      ownedCamera.cullingMask = _renderedLayers;

      // The blur basis is the size of one screen pixel in normalized units, for example 1/1920 on
      // a screen 1920 pixels wide. It reaches the material on the next SetBlur.
      _blurBasis.x = 1.0f / Screen.width;
      _blurBasis.y = 1.0f / Screen.height;

      ConfigureBlurFade(defs);
      ConfigureMotion(defs);
    }

    private void ConfigureBlurFade(Definition defs) {
      _fadeEasing = Easing.GetFunction(defs._fadeEasing, defs._fadeEaseType);
      _fadeSpeed = defs._fadeSpeed;

      _blurEasing = Easing.GetFunction(defs._blurEasing, defs._blurEaseType);
      _blurSpeed = defs._blurSpeed;
    }

    private void ConfigureMotion(Definition defs) {
      _moveEasing = Easing.GetFunction(defs._cameraMoveEasing, defs._cameraMoveEasingType);
      _rotateEasing = Easing.GetFunction(defs._cameraRotateEasing, defs._cameraRotateEasingType);
      _fovEasing = Easing.GetFunction(defs._cameraFoVEasing, defs._cameraFoVEasingType);

      _moveTime = defs._cameraMoveTime;
    }
    #endregion

    public void StopCapture() {
      ownedCamera.enabled = false;
      mode = Mode.None;
    }

    public void ResumeCapture() {
      ownedCamera.enabled = true;
      mode = Mode.Video;
    }

    #region Shaking management
    private void CancelShaking() {
      if (null != _shaker) {
        _shaker.Cancel();
      }
    }

    private void BlockShaking() {
      if (null != _shaker) {
        _shaker.BlockShaking();
      }
    }

    private void ResumeShaking() {
      if (null != _shaker) {
        _shaker.ResumeShaking();
      }
    }

    #endregion

    #region Movement Code
    public CameraData Target { get; private set; }

    private float _moveParameter;
    private Vector3 _startPosition;
    private Quaternion _startOrientation;
    private float _startFoV;

    /// <summary>
    /// If the camera is already at the target's position and angle (field of view is not compared),
    /// the move completes at once through SnapTo. Otherwise the start pose is captured and Update
    /// interpolates from it.
    /// </summary>
    public void ExecuteMove(CameraData target) {
      bool isPositionSame = Mathf.Approximately(0.0f, (transform.position - target.transform.position).sqrMagnitude);
      bool isOrientationSame = Mathf.Approximately(0.0f, Quaternion.Angle(target.transform.rotation, transform.rotation));

      if (isPositionSame && isOrientationSame) {
        SnapTo(target);
        SetMoveCompleted();
      }
      else {
        // While a master camera is set, Update follows the master and this move does not advance.
        Target = target;

        _startPosition = transform.position;
        _startOrientation = transform.rotation;
        _startFoV = ownedCamera.fieldOfView;

        _moveParameter = 0.0f;

        // Shaking stays blocked until SetMoveCompleted resumes it.
        BlockShaking();
      }
    }

    public void SnapTo(CameraData reference) {
      // Cancels shaking and drops any master and active move, so the camera ends stationary at the
      // reference, with clip planes taken from it as well.
      CancelShaking();

      _master = null;
      Target = null;

      transform.position = reference.transform.position;
      transform.rotation = reference.transform.rotation;

      ownedCamera.fieldOfView = reference._fieldOfView;
      ownedCamera.nearClipPlane = reference._nearClipDistance;
      ownedCamera.farClipPlane = reference._farClipDistance;
    }

    /// <summary>
    /// Pose and field of view are copied now. Update keeps copying them each frame, together with
    /// the clip planes, until SnapTo clears the master.
    /// </summary>
    public void SlaveTo(Camera target) {
      CancelShaking();

      _master = target;

      var targetTransform = target.transform;
      transform.position = targetTransform.position;
      transform.rotation = targetTransform.rotation;
      ownedCamera.fieldOfView = target.fieldOfView;
    }
    #endregion

    public void ChangeFadeLevel(float targetFade, bool snap, float delay, float speedScale) {
      // A disabled camera does not animate the change: the new level is applied at once.
      snap |= !ownedCamera.enabled;

      if (snap) {
        SetFade(targetFade);
      }
      else {
        // Earlier fades are not stopped, so overlapping calls each run their own coroutine.
        StartCoroutine(ExecuteFade(delay, targetFade, speedScale));
      }
    }

    public void ChangeBlurLevel(float targetBlur, bool snap, float delay, float speedScale) {
      snap |= !ownedCamera.enabled;

      if (snap) {
        SetBlur(targetBlur);
      }
      else {
        StartCoroutine(ExecuteBlur(delay, targetBlur, speedScale));
      }
    }

    protected void Update() {
      // Following a master takes priority over any move in progress.
      if (null != _master) {
        var masterTransform = _master.transform;
        transform.position = masterTransform.position;
        transform.rotation = masterTransform.rotation;
        ownedCamera.fieldOfView = _master.fieldOfView;
        ownedCamera.nearClipPlane = _master.nearClipPlane;
        ownedCamera.farClipPlane = _master.farClipPlane;
      }
      else if (null != Target) {
        UpdateMoveToCamera();
      }
    }

    #region MoveBloc
    private void UpdateMoveToCamera() {
      float prev, next;
      // Progress advances in seconds, so a shot that uses its own time moves over that time, and a
      // longer shot time stretches the motion.
      float movementPeriod = Target._useStandardValues ? _moveTime : Target._moveTime;

      // Progress is clamped to the period. With a 0.7 s period and 0.1 s frames it reaches 0.7 on
      // the seventh frame, and the camera snaps to the target.
      next = _moveParameter = Mathf.Min(movementPeriod, _moveParameter + Time.deltaTime);

      if (next >= movementPeriod) {
        SnapTo(Target);
        SetMoveCompleted();
      }
      else {
        var moveEasing = _moveEasing;
        var rotateEasing = _rotateEasing;
        var fovEasing = _fovEasing;

        // A shot that uses its own values replaces the Definition curves for this frame.
        if (!Target._useStandardValues) {
          moveEasing = Easing.GetFunction(Target._moveEasing, Target._moveEasingType);
          rotateEasing = Easing.GetFunction(Target._rotateEasing, Target._rotateEasingType);
          fovEasing = Easing.GetFunction(Target._foVEasing, Target._foVEasingType);
        }

        // Each easing maps elapsed time over the period to a 0..1 weight. That weight blends from
        // the captured start toward the target's current transform, which is read again every
        // frame.
        prev = moveEasing(next, movementPeriod, 0.0f, 1.0f);
        var pos = Vector3.Lerp(_startPosition, Target.transform.position, prev);

        prev = rotateEasing(next, movementPeriod, 0.0f, 1.0f);
        var rot = Quaternion.Slerp(_startOrientation, Target.transform.rotation, prev);

        prev = fovEasing(next, movementPeriod, 0.0f, 1.0f);
        var fov = Mathf.Lerp(_startFoV, Target._fieldOfView, prev);

        transform.position = pos;
        transform.rotation = rot;
        ownedCamera.fieldOfView = fov;
        // Clip planes jump straight to the target's values instead of blending.
        ownedCamera.nearClipPlane = Target._nearClipDistance;
        ownedCamera.farClipPlane = Target._farClipDistance;
      }
    }

    private void SetMoveCompleted() {
      // Clearing Target ends Update's move branch; shaking then resumes.
      Target = null;
      ResumeShaking();
    }
    #endregion

    protected void OnPostRender() {
      // The first-frame callback runs once after this camera renders, and is then cleared.
      if (null != _onFirstFrame) {
        _onFirstFrame();
        _onFirstFrame = null;
      }
    }

    /// <summary>
    /// Maps a screen position into this camera when the position lies inside drawRegion. Otherwise,
    /// and also when the camera is disabled, it returns false with a default ray.
    /// </summary>
    public bool ScreenPointToRay(Vector2 position, out Ray ray) {
      var pointIsValid = false;

      ray = new Ray();

      // If enabled, convert the point to this camera.
      if (ownedCamera.enabled) {
        var width = (float)ownedCamera.pixelWidth;
        var height = (float)ownedCamera.pixelHeight;

        var canvasDraw = drawRegion;
        var draw = new Rect(canvasDraw.xMin * width, drawRegion.yMin * height, drawRegion.width * width, drawRegion.height * height);
        if (draw.Contains(position)) {
          // The point is made relative to the draw region and shifted by texOffset. For example,
          // with width 1000, drawRegion xMin 0.5 and no offset, x 600 becomes 100.
          var point = new Vector3(position.x - drawRegion.xMin * width + texOffset.x * width, position.y - drawRegion.yMin * height + texOffset.y * height, ownedCamera.nearClipPlane);

          ray = ownedCamera.ScreenPointToRay(point);
          pointIsValid = true;
        }
      }

      return pointIsValid;
    }

    private void SetFade(float fade) {
      _currentFade = fade;

      // See if we can use the Core versions.
      var core = Core.instance;

      // When a Core exists, the fade is handed to it and the material's fade level is held at 1.
      // Otherwise the material gets the inverse, so a fade of 1 writes 0 and a fade of 0.25 writes
      // 0.75.
      if (null != core) {
        core.SetFade(fade);
        _compositionInstance.SetFloat(_idFadeLevel, 1);
      }
      else {
        float faded = Mathf.Clamp01(1.0f - fade);
        _compositionInstance.SetFloat(_idFadeLevel, faded);
      }
    }

    private void SetBlur(float blur) {
      _currentBlur = blur;

      var blurParams = Vector4.zero;
      blurParams.x = _blurBasis.x;
      blurParams.y = _blurBasis.y;
      // Only the strength written to the shader is clamped; listeners receive the unclamped value.
      blurParams.z = Mathf.Clamp01(blur);

      _compositionInstance.SetVector(_idBlurConsts, blurParams);

      if (null != OnBlurChanged) {
        OnBlurChanged(blur);
      }
    }

    /// <summary>
    /// Number of fade and blur coroutines in progress, including any still waiting out their delay.
    /// </summary>
    private int _fadeBlurOpCount;

    private IEnumerator ExecuteFade(float delay, float targetFade, float speedScale) {
      ++_fadeBlurOpCount;

      if (0.0f < delay) {
        yield return new WaitForSeconds(delay);
      }

      // The start value is read after the delay, so it includes any change made while waiting.
      float initialFade = _currentFade;
      float fadeTime = 0.0f;
      // The period is the distance to travel, at least 0.01, and time advances at speed times
      // speedScale per second. Going from 1 to 0 at an effective speed of 2 therefore takes 0.5
      // seconds.
      float fadePeriod = Mathf.Max(0.01f, Mathf.Abs(targetFade - initialFade));

      float fadeSpeed = _fadeSpeed * speedScale;

      do {
        var fade = _fadeEasing(fadeTime, fadePeriod, initialFade, targetFade);
        SetFade(fade);

        yield return null;

        fadeTime = Mathf.Min(fadePeriod, fadeTime + (fadeSpeed * Time.deltaTime));
      } while (fadePeriod > fadeTime);

      SetFade(targetFade);
      --_fadeBlurOpCount;
    }

    private IEnumerator ExecuteBlur(float delay, float targetBlur, float speedScale) {
      ++_fadeBlurOpCount;

      if (0.0f < delay) {
        yield return new WaitForSeconds(delay);
      }

      float initialBlur = _currentBlur;
      float blurTime = 0.0f;
      // Uses the same timing as ExecuteFade: a blur change of 0.5 at an effective speed of 1 takes
      // 0.5 seconds.
      float blurPeriod = Mathf.Max(0.01f, Mathf.Abs(targetBlur - initialBlur));

      float blurSpeed = _blurSpeed * speedScale;

      do {
        var blur = _blurEasing(blurTime, blurPeriod, initialBlur, targetBlur);
        SetBlur(blur);

        yield return null;

        blurTime = Mathf.Min(blurPeriod, blurTime + (blurSpeed * Time.deltaTime));
      } while (blurPeriod > blurTime);

      SetBlur(targetBlur);
      --_fadeBlurOpCount;
    }
  }
}
