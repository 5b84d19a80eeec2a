/*
 * Wraps a main camera, an initial collector camera and an overlay camera. It keeps the overlay's
 * field of view in step with the main camera and toggles culling layers, render targets and a
 * night-vision effect. Night vision is tracked as a flag in wantMask and applied to the
 * NightVision component by EnableEffects.
 */
using UnityEngine;

using DALBEVEL;

public class GameCamera : MonoBehaviour {
    public Camera mainCamera;
    public Camera initialCollector;
    public Camera overlayCamera;

    public ScreenFader screenFader;
    public NightVision nightVision;

    [System.Flags]
    enum Effect {
        NightVision = 1,
    }

    Effect wantMask;

    void EnableEffects() {
        var effects = this.wantMask;
        var nightVisionWanted = ( effects & Effect.NightVision ) != 0;
        this.nightVision.enabled = nightVisionWanted;
        if( nightVisionWanted )
            effects = (Effect)0;
    }

    /// <summary>
    /// Runs every frame after Update, so any field of view that SetFieldOfView gave the overlay is
    /// replaced by the main camera's value on the next LateUpdate.
    /// </summary>
    protected void LateUpdate() {
        this.overlayCamera.fieldOfView = this.mainCamera.fieldOfView;
    }

    public void SetFieldOfView(float fov) {
        this.screenFader.SetFoV(fov);
        this.overlayCamera.fieldOfView = fov;
    }

    public void AddOverlayLayer(int layer) {
        // layer & 31 keeps the shift within 0..31; for example, layer 3 sets bit value 8 and layer
        // 35 also maps to bit 3.
        this.overlayCamera.cullingMask |= ( 1 << ( layer & 31 ) );
    }

    public void RemoveOverlayLayer(int layer) {
        this.overlayCamera.cullingMask &= ~( 1 << ( layer & 31 ) );
    }

    public void AddCollectorLayer( int layer ) {
        this.initialCollector.cullingMask |= ( 1 << ( layer & 31 ) );
    }

    public void RemoveCollectorLayer( int layer ) {
        this.initialCollector.cullingMask &= ~( 1 << ( layer & 31 ) );
    }

    public void EnableOverlay(bool enable) {
        this.overlayCamera.enabled = enable;
    }

    public void EnableNightVision( bool enable ) {
        if( enable == true )
            this.wantMask |= Effect.NightVision;
        else
		    this.wantMask &= ~Effect.NightVision;
        this.EnableEffects();
    }

    public bool UsingNightVision {
        get {
            return this.nightVision.enabled;
        }
    }

    public void ChangeRenderTarget(RenderTexture target) {
        this.screenFader.TargetTexture = target;
        this.overlayCamera.targetTexture = target;
    }
}
