/*
 * Passes each physics collision into Effector collision handling.
 */
using UnityEngine;

using Brameren;

public class Collidable : Effector {
    public Collidable() {
    }

    protected void OnCollisionEnter(Collision c) {
        OnCollisionEffect(c);
    }
}
