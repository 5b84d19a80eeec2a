/*
 * Renders the receiver and overlay cameras into an offscreen texture, then has this object's
 * camera blit that texture through a fade material onto its own output, which is either the screen
 * or a supplied texture. InitialiseTarget sizes the offscreen texture to match that output and
 * rebuilds the blit when the size changes. The fade level is a shader float: Fade animates it over
 * time in a coroutine, and InstantFade sets it directly. Awake must run before any other call,
 * because it creates the material, the property id and the camera reference that every other
 * method uses.
 */
using Brameren;
using System.Collections;
using UnityEngine;
using UnityEngine.Rendering;

public class ScreenFader : MonoBehaviour
{
    /// <summary>
    /// Adding and removing the blit both use this event, so the removal finds the buffer that was
    /// added.
    /// </summary>
    private const CameraEvent BlitEvent = CameraEvent.AfterEverything;
    public Shader _fadeShader;
    public Camera _receiver;
    public Camera _overlay;

    private Material _fadeMaterial;
    private int _idFadeLevel;
    /// <summary>
    /// Fade stores its arguments here for PerformFade to read, so coroutines started by earlier
    /// calls read the same fields.
    /// </summary>
    private float _startFadeLevel, _endFadeLevel, _holdDuration, _fadeTime;
    private ScreenFaderEvent _onCompletion;

    /// <summary>
    /// The unfaded image that both the receiver and the overlay draw into; this component creates
    /// and releases it.
    /// </summary>
    private RenderTexture _renderTo;
    private Camera _camera;
    private RenderTexture _target;
    private CommandBuffer _blitBuffer;

    /// <summary>
    /// The texture that the faded image is written to.
    /// </summary>
    public RenderTexture TargetTexture
    {
        get { return _target; }
        set
        {
            if (value != _target)
            {
                _target = value;
                // A null targetTexture sends this camera's output to the screen.
                _camera.targetTexture = value;
            }
        }
    }

    /// <summary>
    /// The un-faded image before fading.
    /// </summary>
    public RenderTexture SourceTexture
    {
        get { return _renderTo; }
    }

    private void Awake()
    {
        if (null == _fadeShader)
            Brameren.Debug.LogError("Fade shader is null");

        _fadeMaterial = new Material(_fadeShader);
        _fadeMaterial.hideFlags = HideFlags.DontSave;

        // The cached id lets each SetFloat call skip the string lookup.
        _idFadeLevel = Shader.PropertyToID("_FadeLevel");
        _camera = GetComponent<Camera>();

        InitialiseTarget(null);
    }

    /// <summary>
    /// Sets the target texture to write the faded image to (or back to the screen). If null is
    /// specified, the screen resolution will attempt to be used.
    /// </summary>
    /// <param name="target"></param>
    public void InitialiseTarget(RenderTexture target)
    {
        int width, height;
        if (null != target)
        {
            width = target.width;
            height = target.height;
        }
        else
        {
            width = Screen.width;
            height = Screen.height;
        }

        bool recreate = true;
        // The texture is recreated only when its size changes, so calling again with the same
        // 1920x1080 keeps the existing texture and command buffer.
        if (null != _renderTo)
            recreate = _renderTo.width != width || _renderTo.height != height;

        if (recreate)
        {
            RenderTexture old = _renderTo;

            _renderTo = new RenderTexture(width, height, 16);
            _renderTo.name = string.Format("unfaded {0}x{1}", _renderTo.width, _renderTo.height);
            _renderTo.Create();
            // Both cameras are pointed at the new texture before the old one is released, so
            // neither renders into a destroyed texture.
            _receiver.targetTexture = _renderTo;
            _overlay.targetTexture = _renderTo;

            if (null != old)
            {
                old.Release();
                Destroy(old);
            }

            // The command buffer holds the texture it was built with, so it must be rebuilt
            // whenever the texture is replaced.
            InitialiseCommandBuffer();
        }

        TargetTexture = target;

        // For example, 1920/1080 gives about 1.778, and the same aspect is applied to all three
        // cameras so their projections match the texture.
        float aspect = (float)width / (float)height;
        _camera.aspect = aspect;
        _receiver.aspect = aspect;
        _overlay.aspect = aspect;
    }

    private void OnDestroy()
    {
        if (null != _receiver)
            _receiver.targetTexture = null;
        if (null != _overlay)
            _overlay.targetTexture = null;
        if (null != _renderTo)
        {
            _renderTo.Release();
            Destroy(_renderTo);
            _renderTo = null;
        }
    }
    /// <summary>
    /// When the app resumes, the cameras are detached, one frame passes, and the offscreen texture
    /// is released and rebuilt.
    /// </summary>
    protected IEnumerator OnApplicationPause(bool pauseState)
    {
        if (!pauseState)
        {
            if (null != _receiver)
                _receiver.targetTexture = null;
            if (null != _overlay)
                _overlay.targetTexture = null;
            yield return null;

            if (null != _renderTo)
            {
                _renderTo.Release();
                Destroy(_renderTo);
                _renderTo = null;
            }
            // Because _renderTo is now null, this call always recreates the texture at the current
            // target's size.
            InitialiseTarget(TargetTexture);
        }
        yield break;
    }

    /// <summary>
    /// The current fade level.
    /// </summary>
    public float FadeLevel { get; private set; }

    /// <summary>
    /// Sets the field of view of the fading camera, and the receiver.
    /// </summary>
    /// <param name="fov"></param>
    public void SetFoV(float fov)
    {
        _camera.fieldOfView = fov;
        _receiver.fieldOfView = fov;
    }

    /// <summary>
    /// Allows enabling or disabling of the internal cameras
    /// </summary>
    /// <param name="enable"></param>
    public void EnableCamera(bool enable)
    {
        _camera.enabled = enable;
        //NOTE: receiver is always enabled, if the fader is ever used!
        if (null != _receiver)
            _receiver.enabled = enabled;
    }

    public delegate void ScreenFaderEvent();

    /// <summary>
    /// Fades from start to end fade level.
    /// </summary>
    /// <param name="start"></param>
    /// <param name="end"></param>
    /// <param name="holdDuration">The duration to wait on the starting level, before fading.</param>
    /// <param name="fadeTime">The duration of the fade.</param>
    /// <param name="onCompletion"></param>
    public void Fade(float start, float end, float holdDuration, float fadeTime, ScreenFaderEvent onCompletion)
    {
        _startFadeLevel = Mathf.Clamp01(start);
        _endFadeLevel = Mathf.Clamp01(end);
        _holdDuration = holdDuration;
        _fadeTime = fadeTime;
        _onCompletion = onCompletion;
        StartCoroutine(PerformFade());
    }

    /// <summary>
    /// "Snaps" to the specified fade level.
    /// </summary>
    /// <param name="level"></param>
    public void InstantFade(float level)
    {
        if (null != _fadeMaterial)
        {
            _fadeMaterial.SetFloat(_idFadeLevel, Mathf.Clamp01(level));
        }
    }

    private void InitialiseCommandBuffer()
    {
        // Removing the old buffer before adding it again keeps only one blit attached to the
        // camera.
        if (null != _blitBuffer)
            _camera.RemoveCommandBuffer(BlitEvent, _blitBuffer);
        else
            _blitBuffer = new CommandBuffer();

        RenderTargetIdentifier src = new RenderTargetIdentifier(_renderTo);
        // CameraTarget is wherever this camera renders to, which is the screen or TargetTexture.
        _blitBuffer.Blit(src, BuiltinRenderTextureType.CameraTarget, _fadeMaterial);
        _camera.AddCommandBuffer(BlitEvent, _blitBuffer);
    }

    private IEnumerator PerformFade()
    {
        _fadeMaterial.SetFloat(_idFadeLevel, _startFadeLevel);
        FadeLevel = _startFadeLevel;

        if (0f < _holdDuration)
        {
            yield return new WaitForSeconds(_holdDuration);
        }

        float timer = 0f;
        // If fadeTime is zero or less, the loop is skipped and the level jumps to the end value.
        // With start 1, end 0 and fadeTime 2, a timer of 0.5 gives s = 0.25 and a level of 0.75.
        while (timer < _fadeTime)
        {
            float s = Mathf.Clamp01(timer / _fadeTime);
            FadeLevel = Mathf.Lerp(_startFadeLevel, _endFadeLevel, s);
            _fadeMaterial.SetFloat(_idFadeLevel, FadeLevel);
            timer += Time.deltaTime;
            yield return null;
        }
        // The timer never lands exactly on fadeTime, so the end level is set explicitly here.
        FadeLevel = _endFadeLevel;
        _fadeMaterial.SetFloat(_idFadeLevel, _endFadeLevel);

        // The callback runs only after the end level has been applied.
        if (null != _onCompletion)
            _onCompletion();
        yield break;
    }
}
