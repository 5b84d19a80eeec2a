/*
 * Holds a single asset of editor-assigned references that the rest of the game reads: gadget
 * prefabs, foley sounds, sprite banks, materials, shader variants, physics properties and damage
 * colours. Fields fall into labelled groups. Most status effects share a pattern of a prefab, a
 * duration, a humanoid bone and sometimes a foley asset. As a ScriptableObject it has no behaviour
 * of its own. Values come from the asset in the editor, or from the field initializers below,
 * which apply when a new instance is created.
 */
using UnityEngine;
using System.Collections.Generic;

using Brameren;

public class GameAssets : ScriptableObject {
    /// <summary>
    /// Unity's serializer does not store Dictionary fields, so this map is not saved with the asset
    /// and stays null until code assigns it.
    /// </summary>
    public Dictionary<string, GameObject> gadgets;

    //
    // Gadget effects
    //
    public GameObject burglarAlarmPrefab;
    public GameObject gameOverSignalPrefab;
    public FoleyAsset megaphoneFoley;

    // Shader Variants
    public ShaderVariantCollection globalShaderVariants;

    // Sprite banks
    public DALBEVEL.SpriteBank gadgetSpriteBank;
    public DALBEVEL.SpriteBank maskSpriteBank;
    public Sprite[] emoteSprites;

    //
    // Materials
    //
    public Material blobShadowMaterial;
    public Material threeDeeMarkerMaterial;
    public Material heatmapMaterial;
    public Material frozenThiefMaterial;

    // Zip line
    public Material ziplineMaterial;

    //
    // Status effects
    //
    
    // Sniper naem
    public string sniper = "SniperPlayer";
    /// <summary>
    /// The sniper and sniperBot strings have plain defaults here; a value saved on the asset takes
    /// their place.
    /// </summary>
    public string sniperBot = "SniperBot";

    // Stun
    public GameObject stunHitFxPrefab;
    /// <summary>
    /// Status effects that have a duration default it to 2.1. Each also picks a HumanBodyBones
    /// target: Head for stun, poison and disease; Chest for heal, the three boosts and frozen;
    /// UpperChest for the size changes, EMP, potion, button and money bag.
    /// </summary>
    public float stunFxDuration = 2.1f;
    public HumanBodyBones stunFxBone = HumanBodyBones.Head;

    // Poison
    public GameObject poisonHitFxPrefab;
    public float poisonFxDuration = 2.1f;
    public HumanBodyBones posionFxBone = HumanBodyBones.Head;

    // Disease
    public GameObject diseaseHitFxPrefab;
    public float diseaseFxDuration = 2.1f;
    public HumanBodyBones diseaseFxBone = HumanBodyBones.Head;

    // Heal
    public GameObject healFxPrefab;
    public float healFxDuration = 2.1f;
    public HumanBodyBones healFxBone = HumanBodyBones.Chest;

    // Health boost
    public GameObject healthBoostFxPrefab;
    public float healthBoostFxDuration = 2.1f;
    public HumanBodyBones healthBoostFxBone = HumanBodyBones.Chest;

    // Stamina boost
    public GameObject staminaFxPrefab;
    public float staminaBoostFxDuration = 2.1f;
    public HumanBodyBones staminaBoostFxBone = HumanBodyBones.Chest;

    // Adrenaline boost
    public GameObject adrenalineBoostFxPrefab;
    public float adrenalineBoostFxDuration = 2.1f;
    public HumanBodyBones adrenaliineBoostFxBone = HumanBodyBones.Chest;

    // Frozen
    public GameObject frozenFxPrefab;
    public float frozenFxDuration = 2.1f;
    public HumanBodyBones frozenFxBone = HumanBodyBones.Chest;
    public FoleyAsset frozenImpactFoley;
    public FoleyAsset frozenCollisionFoley;

    // Mini Me Shrink
    public GameObject miniMeShrinkPrefab;
    public float miniMeShrinkFxDuration = 2.1f;
    public HumanBodyBones miniMeShrinkFxBone = HumanBodyBones.UpperChest;
    public FoleyAsset miniMeShrinkFxFoley;

    // Mini Me Grow
    public GameObject miniMeGrowPrefab;
    public float miniMeGrowFxDuration = 2.1f;
    public HumanBodyBones miniMeGrowFxBone = HumanBodyBones.UpperChest;
    public FoleyAsset miniMeGrowFxFoley;

    // Big Head Inflate
    public GameObject bigHeadInflatePrefab;
    public float bigHeadInflateFxDuration = 2.1f;
    public HumanBodyBones bigHeadInflateFxBone = HumanBodyBones.UpperChest;
    public FoleyAsset bigHeadInflateFxFoley;

    // Big Head Deflate
    public GameObject bigHeadDeflatePrefab;
    public float bigHeadDeflateFxDuration = 2.1f;
    public HumanBodyBones bigHeadDeflateFxBone = HumanBodyBones.UpperChest;
    public FoleyAsset bigHeadDeflateFxFoley;

    // EMP
    public GameObject EMPDevicePrefab;
    public GameObject EMPPrefab;
    public float EMPFxDuration = 2.1f;
    public HumanBodyBones EMPFxBone = HumanBodyBones.UpperChest;
    public FoleyAsset EMPFxFoley;

    // Potion
    public GameObject potionPrefab;
    /// <summary>
    /// Unlike the durations above, this delay has no initializer, so it is 0 unless set on the
    /// asset; the same holds for buttonAppearanceDelay.
    /// </summary>
    public float potionAppearanceDelay;
    public HumanBodyBones potionFxBone = HumanBodyBones.UpperChest;
    public FoleyAsset potionFoley;

    // Button
    public GameObject buttonPrefab;
    public float buttonAppearanceDelay;
    public HumanBodyBones buttonFxBone = HumanBodyBones.UpperChest;
    public FoleyAsset buttonFoley;

    // Money bag
    public GameObject moneyBagHitPrefab;
    public HumanBodyBones moneyBagHitFxBone = HumanBodyBones.UpperChest;
    public FoleyAsset moneyBagHitFoley;

    // Disguise
    public FoleyAsset disguiseFoley;

    // Zip line
    public SpotEffectWithFade zipLineSFX;

    // Boogie
    public GameObject boogieFxPrefab;

    // Injured
    public GameObject injuredFxPrefab;

    // Airdrop
    public GameObject airdropPrefab;
    public FoleyAsset airdropFlybyFoley;

    // Bombs
    public FoleyAsset bombCountdownFoley;

    // Sniper bullet trace
    public GameObject bulletTracePrefab;

    // Thief third-person camera
    public GameObject thiefCameraPrefab;

    // Cover markers
    public CoverMarker coverMarkerPrefab;

    // Disease trigger
    public GameObject diseaseTriggerPrefab;

    // Parachutes
    public GameObject parachutePrefab;
    public GameObject trapParachutePrefab;

    // PhysDamage
    public PhysicProperties[] physicProperties;
    public PhysicProperties armourPiercingProperties;

    public OffMeshLinkCurvesAsset offmeshLinkCurves;

    // Colors
    public Color damageColor = Color.red;
    /// <summary>
    /// Among the colour defaults, damage, caltrop and headshot share red, poison and disease share
    /// green, and soClose is black. While the asset keeps these defaults, cases that share a colour
    /// can't be told apart by colour alone.
    /// </summary>
    public Color poisonDamageColor = Color.green;
    public Color diseaseDamageColor = Color.green;
    public Color caltropDamageColor = Color.red;
    public Color soCloseColor = Color.black;
    public Color headshotColor = Color.red;

    // Gadget vfx
    public GameObject droppedFootballPrefab;
    public GameObject droppedMoneyPrefab;
    public GameObject trapMarkerPrefab;
    public GameObject defuseTrapMarkerPrefab;
    public GameObject introExplosionPrefab;
}
