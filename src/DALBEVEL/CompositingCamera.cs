/*
 * Composites the camera's output after all other rendering, in one of two modes. Initialise builds
 * two command buffers that both copy the current image to a temporary texture and expose it as
 * _UnblurredTex. One composites it directly, and the other blurs it at reduced resolution before
 * compositing. The buffer attached to the camera follows the blur value reported by _cameraman.
 * Initialise must run after Awake, because it uses the camera and texture ID fetched there.
 */
using Brameren;
using UnityEngine;
using UnityEngine.Rendering;

namespace DALBEVEL {
    public class CompositingCamera : MonoBehaviour {
        const CameraEvent BlitEvent = CameraEvent.AfterEverything;

        public Cameraman _cameraman;

        private Camera _camera;
        private CommandBuffer _blitBuffer, _blurBlitBuffer, _currentBuffer;
        private int _idUnblurredTex;

        protected void Awake() {
            _camera = GetComponent<Camera>();
            // Clearing only depth keeps the colour already drawn, which the buffers then grab.
            _camera.clearFlags = CameraClearFlags.Depth;
            _idUnblurredTex = Shader.PropertyToID("_UnblurredTex");
        }

        public void Initialise() {
            InitialiseCommandBuffer();
            _cameraman.OnBlurChanged += OnBlurChanged;
        }

        /// <summary>
        /// When called again, the attached buffer is detached and both buffers are cleared and
        /// rebuilt, so the camera never holds a stale or duplicate buffer.
        /// </summary>
        private void InitialiseCommandBuffer() {
            if (null != _currentBuffer) {
                _camera.RemoveCommandBuffer(BlitEvent, _currentBuffer);
                _blitBuffer.Clear();
                _blurBlitBuffer.Clear();
            } else {
                _blitBuffer = new CommandBuffer();
                _blitBuffer.name = "fade";
                _blurBlitBuffer = new CommandBuffer();
                _blurBlitBuffer.name = "blur fade";
            }

            BuildFadeOnly();
            BuildBlurFade();

            _currentBuffer = _blitBuffer;
            _camera.AddCommandBuffer(BlitEvent, _currentBuffer);
        }

        private void BuildFadeOnly() {
            CommandBuffer blit = _blitBuffer;
            Material mat = _cameraman.compositionMaterial;

            int idGrab = Shader.PropertyToID("_Grab");
            blit.Clear();
            // Width and height of -1 make a temporary texture the size of the camera's pixel rect.
            blit.GetTemporaryRT(idGrab, -1, -1, 0, FilterMode.Bilinear);
            blit.SetGlobalTexture(_idUnblurredTex, idGrab);
            blit.Blit(BuiltinRenderTextureType.CurrentActive, idGrab);
            // Pass 3 of the composition material produces the unblurred result.
            blit.Blit(idGrab, BuiltinRenderTextureType.CameraTarget, mat, 3);
            blit.ReleaseTemporaryRT(idGrab);
        }

        private void BuildBlurFade() {
            int idBlur1 = Shader.PropertyToID("_Temp1");
            int idBlur2 = Shader.PropertyToID("_Temp2");
            int idGrab = Shader.PropertyToID("_Grab");

            CommandBuffer cb = _blurBlitBuffer;
            Material mat = _cameraman.compositionMaterial;

            cb.Clear();
            cb.GetTemporaryRT(idGrab, -1, -1, 0, FilterMode.Bilinear);
            cb.SetGlobalTexture(_idUnblurredTex, idGrab);
            cb.Blit(BuiltinRenderTextureType.CurrentActive, idGrab);

            // -3 gives textures one third of the camera's pixel size, which makes the blur passes
            // cheaper.
            cb.GetTemporaryRT(idBlur1, -3, -3, 0, FilterMode.Bilinear);
            cb.GetTemporaryRT(idBlur2, -3, -3, 0, FilterMode.Bilinear);
            // Pass 0 writes the downsampled grab, then pass 1 ping-pongs between the two textures
            // eight times. Tracing outTex 1→2→1…, an even count leaves the result back in _Temp1,
            // and pass 2 composites it.
            cb.Blit(idGrab, idBlur1, mat, 0);

            int refTex = idBlur2, outTex = idBlur1;
            for (int p = 8; p > 0; --p) {
                cb.Blit(outTex, refTex, mat, 1);
                int t = refTex;
                refTex = outTex;
                outTex = t;
            }
            cb.Blit(outTex, BuiltinRenderTextureType.CameraTarget, mat, 2);

            cb.ReleaseTemporaryRT(idGrab);
            cb.ReleaseTemporaryRT(idBlur1);
            cb.ReleaseTemporaryRT(idBlur2);
        }

        private void OnBlurChanged(float blur) {
            // Any blur not approximately zero selects the blur buffer. The buffers are swapped
            // only when the choice changes.
            CommandBuffer newBuffer = !Mathf.Approximately(0f, blur)
                ? _blurBlitBuffer
                : _blitBuffer;
            if (newBuffer != _currentBuffer) {
                _camera.RemoveCommandBuffer(BlitEvent, _currentBuffer);
                _currentBuffer = newBuffer;
                _camera.AddCommandBuffer(BlitEvent, _currentBuffer);
            }
        }
    }
}
