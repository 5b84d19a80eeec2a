/*
 * Resizes a particle glimmer every frame from its distance to the active camera, which is the
 * intro camera during the intro state.
 */
using UnityEngine;

public class SelfGlimmer : MonoBehaviour
{
    public ParticleSystem glimmer;

    private GameController gameController;

    public float minDist = 15f;
    public float maxDist = 200f;
    public float minScale = 2f;
    public float maxScale = 6f;

    private void Awake()
    {
        gameController = GameController.instance;
    }

    private void Update()
    {
        var cam = gameController.state == GameState.Intro
            ? gameController.introCam
            : gameController.gameCamera.mainCamera;

        // Derive size from distance.
        var v = transform.position - cam.transform.position;
        var dist = v.magnitude;
        v.Normalize();
        // Size grows linearly from minScale at minDist to maxScale at maxDist and is clamped
        // outside that range; for example, 107.5 units gives 2 + 4 × 0.5 = 4.
        glimmer.startSize = minScale + (maxScale - minScale) * Mathf.Clamp01((dist - minDist) / (maxDist - minDist));
    }
}
