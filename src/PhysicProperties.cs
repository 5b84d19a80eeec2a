/*
 * Asset pairing a physic material with impact and footstep effects and sounds, plus an optional
 * forced damage amount and type.
 */
using UnityEngine;
using System;

using Brameren;

public class PhysicProperties : ScriptableObject {
    public PhysicMaterial material;

    public GameObject impactFxPrefab;
    public FoleySound impactFxFoley;
    public GameObject footstepPrefab;
    public FoleySound footstepFoley;

    public bool forceDamage;
    [Range(-1, 40950000)]
    public int damage;

    public bool forceDamageType;
    public DamageType damageType = DamageType.Bullet;
}
