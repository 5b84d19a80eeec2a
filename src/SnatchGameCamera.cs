/*
 * Lets a debug free camera borrow the game camera from the local thief or sniper and fly it
 * around. Taking the camera releases it from its current owner and hands it to this object. It
 * then copies the field of view of this object's disabled Camera, stores the previous settings and
 * calls OnActivate(true); restoring reverses those steps and gives the camera back. While the
 * camera is taken, Update runs UpdateMotion each frame to move, rotate and zoom from keys and
 * mouse read through DebugKey. A takeover starts on the DebugKey.SnatchGameCamera toggle or
 * through Activate at a given transform.
 */
using System;
using UnityEngine;
using UnityEngine.SceneManagement;

[RequireComponent(typeof(Camera))]
public class SnatchGameCamera : MonoBehaviour
{
    /// <summary>
    /// Speeds are in units per second and degrees per second; _maxSpeedIn is the time in seconds
    /// the move speed takes to ramp up to _maxSpeed.
    /// </summary>
    const float _maxSpeed = 8f;
    const float _maxSpeedIn = 0.2f;
    const float _fovSpeed = 90f;
    const float _maxFoV = 160f;
    const float _minFov = 10f;

    // movement

    private Camera _reference;
    public Transform ReferenceStart { get; set; }

    // reference

    private GameCamera _gameCamera;

    private float _previousFoV;
    private RenderTexture _previousRT;

    private float _moveTimer;
    private Vector3 _previousMousePosition;

    public Action<bool> OnActivate {get; set;}

    protected void Awake()
    {
        _reference = GetComponent<Camera>();
        // The Camera stays disabled and only supplies the field of view to copy.
        _reference.enabled = false;
    }

    protected void Update()
    {
        if (DebugKey.GetKeyDown(DebugKey.SnatchGameCamera))
        {
            if (null == _gameCamera)
            {
                TakeGameCamera();
            }
            else
            {
                RestoreGameCamera();
            }
        }

        if (null != _gameCamera)
        {
            UpdateMotion();
        }
    }

    public void Activate(Transform txOrigin)
    {
        TakeGameCamera();
        // TakeGameCamera leaves _gameCamera null when there is no controller or no local player,
        // so nothing is moved.
        if (null == _gameCamera) return;

        _gameCamera.transform.position = txOrigin.position;
        _gameCamera.transform.rotation = txOrigin.rotation;        
    }

    private void TakeGameCamera()
    {
        // gather some information from the camera used by the local thief/sniper
        GameController gc = GameController.instance;
        if (null == gc) return;

        if (null != gc.localThief)
        {
            // free running mode
            ThiefCamera thiefCamera = gc.localThief.thiefCamera;
            if (null != thiefCamera)
            {
                thiefCamera.ReleaseGameCamera();
            }
        }
        else if (null != gc.localSniper)
        {
            // free running mode
            gc.localSniper.ReleaseGameCamera();

            // disable hud
            EnableSniperHUD(false);
        }
        else
        {
            // With neither a local thief nor a local sniper there is nothing to borrow from, so
            // the camera stays with its owner.
            return;
        }

        // set in main game camera
        _gameCamera = gc.TakeGameCamera(gameObject);

        // The camera's local pose is reset before this object is moved to ReferenceStart.
        _gameCamera.transform.localPosition = Vector3.zero;
        _gameCamera.transform.localRotation = Quaternion.identity;

        if(null != ReferenceStart)
        {
            // transfer target -> camera
            transform.position = ReferenceStart.position;
            transform.rotation = ReferenceStart.rotation;
        }

        // override settings
        _gameCamera.SetFieldOfView(_reference.fieldOfView);
        SaveSettings();

        // null target to stop rendering pass
        _gameCamera.screenFader.TargetTexture = null;

        if (null != OnActivate)
        {
            OnActivate(true);
        }
    }

    private void RestoreGameCamera()
    {
        // restore the original target
        GameController gc = GameController.instance;
        if (null == gc) return;

        // restore settings
        RestoreSettings();

        // release main game camera
        gc.ReleaseGameCamera();
        _gameCamera = null;
        _previousRT = null;

        if (null != gc.localThief)
        {
            // take camera from free running mode
            ThiefCamera thiefCamera = gc.localThief.thiefCamera;
            if (null != thiefCamera)
            {
                thiefCamera.TakeGameCamera();
            }
        }
        else if (null != gc.localSniper)
        {
            // take camera from free running mode
            gc.localSniper.TakeGameCamera();

            // enable hud
            EnableSniperHUD(true);
        }

        if (null != OnActivate)
        {
            OnActivate(false);
        }
    }

    private void EnableSniperHUD(bool enable)
    {
        Scene hudScene = SceneManager.GetSceneByName("hud_sniper");
        // Uses the first root object of the hud_sniper scene as the HUD root.
        GameObject hudRoot = hudScene.GetRootGameObjects()[0];
        hudRoot.SetActive(enable);
    }

    private void SaveSettings()
    {
        _previousFoV = _gameCamera.overlayCamera.fieldOfView;
        _previousRT = _gameCamera.mainCamera.targetTexture;
    }

    private void RestoreSettings()
    {
        _gameCamera.SetFieldOfView(_previousFoV);
        _gameCamera.screenFader.TargetTexture = _previousRT;
    }

    private void UpdateMotion()
    {
        // movement

        Vector3 direction = Vector3.zero;

        // While either Shift key is held, the forward and back keys move up and down instead.
        bool verticalMotion = DebugKey.GetKey(KeyCode.LeftShift) || DebugKey.GetKey(KeyCode.RightShift);

        if (DebugKey.GetKey(DebugKey.SnatchCameraFwd)) { if(verticalMotion) direction.y += 1.0f; else direction.z += 1.0f; }
        if (DebugKey.GetKey(DebugKey.SnatchCameraBack)) { if (verticalMotion) direction.y -= 1.0f; else direction.z -= 1.0f; }
        if (DebugKey.GetKey(DebugKey.SnatchCameraLeft)) direction.x -= 1.0f;
        if (DebugKey.GetKey(DebugKey.SnatchCameraRight)) direction.x += 1.0f;

        if (0f < direction.sqrMagnitude)
        {
            // Speed ramps with a cubic ease-in over the first 0.2 s a key is held, up to 8 units
            // per second; releasing all move keys resets the timer.
            float speed = DALBEVEL.Easing.CubicEaseIn(Mathf.Min(_moveTimer, _maxSpeedIn), _maxSpeedIn, 0f, _maxSpeed);
            _moveTimer += Time.deltaTime;
            // Normalising keeps diagonal movement at the same speed, and the result is applied
            // along the object's own right, up and forward axes.
            Vector3 dTranslate = direction.normalized * speed * Time.deltaTime;
            transform.position += transform.right * dTranslate.x + transform.up * dTranslate.y + transform.forward * dTranslate.z;            
        }
        else
        {
            _moveTimer = 0f;
        }

        // rotation

        Vector3 mouseDelta = Input.mousePosition - _previousMousePosition;

        if (0.0f < mouseDelta.sqrMagnitude && DebugKey.GetKey(KeyCode.Mouse0))
        {
            // Degrees per radian times twice the field of view over the screen height makes
            // turning scale with zoom. At 60 degrees and 1080 pixels high this is about 6.37, then
            // multiplied by the pixel delta and the frame time.
            float angSpeed = 57.29578f * _gameCamera.mainCamera.fieldOfView * 2.0f / Screen.height;
            Vector3 dRotate = mouseDelta * angSpeed * Time.deltaTime;

            Vector3 angles = transform.rotation.eulerAngles;
            // Vertical mouse motion pitches and horizontal motion yaws; turning happens only while
            // the left mouse button is held.
            angles.x += dRotate.y;
            angles.y += dRotate.x;

            transform.rotation = Quaternion.Euler(angles);
        }
        
        // Updated every frame, even without a drag, so a new drag does not start with a jump.
        _previousMousePosition = Input.mousePosition;

        // fov

        float fovADj = 0f;

        if (DebugKey.GetKey(DebugKey.SnatchCameraIncFoV)) fovADj++;
        if (DebugKey.GetKey(DebugKey.SnatchCameraDecFov)) fovADj--;

        if (0f < Mathf.Abs(fovADj))
        {
            float fov = _gameCamera.mainCamera.fieldOfView;
            // Changes at 90 degrees per second, kept within 10 to 160; holding the increase key
            // for 0.5 s from 60 gives 105.
            fov += fovADj * _fovSpeed * Time.deltaTime;
            fov = Mathf.Clamp(fov, _minFov, _maxFoV);

            _gameCamera.SetFieldOfView(fov);
        }
    }
}
