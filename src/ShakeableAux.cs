/*
 * Low-pass filters Input.acceleration into s.shakeAcceleration and reports a shake when the raw
 * reading strays from it by 2 or more.
 */
using UnityEngine;

public static class ShakeableAux {
    public static void UpdateShake(this Shakeable s, float dt, out bool shake) {
        Vector3 acc = Input.acceleration;
        Vector3 lo = Vector3.Lerp(s.shakeAcceleration, acc, dt);
        float sqrm = (acc - lo).sqrMagnitude;
        s.shakeAcceleration = lo; // caller can keep track
        shake = (sqrm >= 4.0f/*square of 2.0f*/);
    }
}
