/*
 * Spawns floating combat text and icon popups from a pooled DamagePopup template, each placed at a
 * world point offset from a target object. Each Add method takes an instance from the pool and
 * hands it this owner plus the game and UI cameras, canvas and render mesh. It then parents the
 * popup under the damagePopups container and tracks it in activePopups until OnFinished returns it
 * to the pool. Text effects are first looked up in the core_game_text table, so AddEffect and
 * AddFormattedEffect both end in AddLocalisedEffect. Registration with the game controller happens
 * on enable and is undone on destroy only if this instance is still the registered one.
 */
using System.Collections.Generic;
using UnityEngine;

public class DamagePopups : GameAgent
{
    private const string TextBibleName = "core_game_text";
    public Canvas uiCanvas;
    public GameObject damagePopups;
    public DamagePopup damagePopupTemplate;
    public Camera uiCamera;
    public GameObject renderMesh;
    public float critScale = 1.6f;
    /// <summary>
    /// The initial capacity matches the 25 popups warmed in OnEnable.
    /// </summary>
    public List<DamagePopup> activePopups = new List<DamagePopup>(25);

    protected void OnEnable()
    {
        // Registering and warming happen only when this instance is not already registered, so
        // re-enabling the registered instance does not warm the pool again.
        if (null != gameController && gameController.damagePopups != this)
        {
            gameController.damagePopups = this;
            Brameren.ObjectPoolAux.WarmPool<DamagePopup>(gameController, damagePopupTemplate, 25);
        }
    }

    protected void OnDestroy()
    {
        if (null != gameController && gameController.damagePopups == this)
        {
            gameController.damagePopups = null;
        }
    }

    /// <summary>
    /// Does nothing when o is null. pos is a world-space offset added to o's position, and a crit
    /// scales the popup uniformly by critScale, so the default makes it 1.6 times the normal size.
    /// </summary>
    public void AddDamage(GameObject o, Vector3 pos, int damage, Color color, bool crit)
    {
        if (null != o)
        {
            Camera gameCamera = gameController.gameCamera.mainCamera;
            DamagePopup p = Brameren.ObjectPoolAux.InstantiatePooled<DamagePopup>(gameController, damagePopupTemplate);
            p.SetupPopup(this, damage, color, o.transform.position + pos, gameCamera, uiCamera, uiCanvas, renderMesh);
            // Passing false keeps the popup's local transform rather than its world pose, so the
            // scale set next is relative to the container.
            p.transform.SetParent(damagePopups.transform, false);
            p.transform.localScale = Vector3.one * (!crit ? 1.0f : critScale);
            p.gameObject.SetActive(true);
            activePopups.Add(p);
        }
    }

    public void AddEffect(GameObject o, Vector3 pos, string key, Color color)
    {
        string text = TextBible.instance.GetText(TextBibleName, key);
        AddLocalisedEffect(o, pos, text, color);
    }

    public void AddFormattedEffect(GameObject o, Vector3 pos, string key, string item, Color color)
    {
        string text = TextBible.instance.GetText(TextBibleName, key);
        // The looked-up text is a format pattern whose {0} is replaced by item.
        string value = string.Format(text, item);
        AddLocalisedEffect(o, pos, value, color);
    }

    public void AddSpriteEffect(GameObject o, Vector3 pos, DamagePopup.SpriteType type)
    {
        if (null != o)
        {
            Camera gameCamera = gameController.gameCamera.mainCamera;
            DamagePopup p = Brameren.ObjectPoolAux.InstantiatePooled<DamagePopup>(gameController, damagePopupTemplate);
            p.SetupPopup(this, type, o.transform.position + pos, gameCamera, uiCamera, uiCanvas, renderMesh);
            p.transform.SetParent(damagePopups.transform, false);
            // Only the HammerHit sprite is enlarged by critScale; every other sprite stays at
            // scale 1.
            p.transform.localScale = Vector3.one * (DamagePopup.SpriteType.HammerHit != type ? 1.0f : critScale);
            p.gameObject.SetActive(true);
            activePopups.Add(p);
        }
    }

    private void AddLocalisedEffect(GameObject o, Vector3 pos, string effect, Color color)
    {
        if (null != o)
        {
            Camera gameCamera = gameController.gameCamera.mainCamera;
            DamagePopup p = Brameren.ObjectPoolAux.InstantiatePooled<DamagePopup>(gameController, damagePopupTemplate);
            p.SetupEffectPopup(this, effect, color, o.transform.position + pos, gameCamera, uiCamera, uiCanvas, renderMesh);
            p.transform.SetParent(damagePopups.transform, false);
            p.transform.localScale = Vector3.one;
            p.gameObject.SetActive(true);
            activePopups.Add(p);
        }
    }

    /// <summary>
    /// Hides the popup before returning it to the pool and dropping it from the tracked list; each
    /// popup receives this instance through its setup call.
    /// </summary>
    public void OnFinished(DamagePopup p)
    {
        p.gameObject.SetActive(false);
        Brameren.ObjectPoolAux.DestroyPooled(gameController, p);
        activePopups.Remove(p);
    }
}
