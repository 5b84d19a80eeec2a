/*
 * Singleton that hooks a command buffer onto _target after forward opaque rendering. While any
 * transforms are registered, LateUpdate rebuilds the buffer to copy the screen into a temporary
 * texture and draw _defusorMesh with _defusorMaterial at each one. When none remain, the buffer is
 * cleared and the component disables itself until AddDefusor runs again.
 */
using UnityEngine;
using UnityEngine.Rendering;
using System.Collections.Generic;

public class GrabEffects : MonoBehaviour {
    #region Static accessor

    /// <summary>
    /// Set by the first instance to wake; later instances log an error but still run.
    /// </summary>
    public static GrabEffects Instance { get; private set; }
    #endregion

    #region Public interface

    public Camera _target;
    public Mesh _defusorMesh;
    public Material _defusorMaterial;

    public void AddDefusor(Transform tx) {
        _defusors.Add(tx);
        // Re-enables LateUpdate after it switched itself off on an empty set.
        enabled = true;
    }

    public void RemoveDefusor(Transform tx) {
        _defusors.Remove(tx);
    }

    #endregion

    #region Private variables and events

    private const CameraEvent RenderEvent = CameraEvent.AfterForwardOpaque;

    private CommandBuffer _buffer;

    // Use a hash set to prevent double registration.
    private HashSet<Transform> _defusors;

    #endregion

    void Awake() {
        if (null == Instance) {
            Instance = this;
        } else {
            Debug.LogError("Too many GrabEffects instances", this);
        }
        _buffer = new CommandBuffer();
        _buffer.name = "Grab Effects";

        _defusors = new HashSet<Transform>();
    }

    void Start() {
        _target.AddCommandBuffer(RenderEvent, _buffer);
    }

    void OnDestroy() {
        if (Instance == this) Instance = null;
    }

    void LateUpdate() {
        int total = _defusors.Count;
        if (0 < total) {
            UpdateCommandBuffer();
        } else {
            _buffer.Clear();
            // Disable the component to optimize it away.
            enabled = false;
        }
    }

    void UpdateCommandBuffer() {
        var cb = _buffer;
        var id = Shader.PropertyToID("_SceneCopy");
        cb.Clear();
        // A width and height of -1 size the texture to the camera's pixel size.
        cb.GetTemporaryRT(id, -1, -1);
        cb.Blit(null, id);

        // Draw the mesh again with the scene texture.
        foreach (var tx in _defusors) {
            cb.DrawMesh(_defusorMesh, tx.localToWorldMatrix, _defusorMaterial);
        }

        cb.ReleaseTemporaryRT(id);
    }
}
