/*
 * Rotates house-ad banners. PromoBannerData keeps the profile's active ads whose image URL starts
 * with a prefix, downloads each image into a sprite cache keyed by ad id, and on a timer advances
 * the index, showing the current ready sprite and prefetching the next. PromoBanner is the view:
 * it fades a sprite in, lets the user tap it or swipe it sideways, and reports these through the
 * onClick and onDismiss delegates, whose shapes fit the data's Click and Dismiss. Init must run
 * before the data's Update, Click or Dismiss, and the data's Update must be called once per frame.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Debug = Brameren.Debug;

[System.Serializable]
public struct PromoBannerData
{
    /// <summary>
    /// Cache entry: it holds the pending download while www is set, and is replaced by an entry
    /// holding only the sprite once the download succeeds.
    /// </summary>
    public struct WWWSprite
    {
        public WWW www;
        public Sprite sprite;
    }
    public List<HouseAdDefinition> ads;
    /// <summary>
    /// Keyed by ad.id, not by position in ads.
    /// </summary>
    public Dictionary<int, WWWSprite> adSprites;
    public int adIndex;
    /// <summary>
    /// Pending move applied when the timer expires: 1 forward, negative back, 0 none.
    /// </summary>
    public int adStep;
    /// <summary>
    /// Seconds left before the next step or retry; it counts only while adNext is true.
    /// </summary>
    public float adTimer;
    public bool adNext;
    public Sprite adSprite;
    public string adIndexText;
    
    /// <summary>
    /// Rebuilds both collections from scratch. On a new struct adTimer is 0, so the first Update
    /// steps from index 0 to 1 before showing anything (with a single ad, (0+1)%1 keeps it at 0).
    /// </summary>
    public void Init(string match, bool preload)
    {
        adSprites = new Dictionary<int, WWWSprite>(10);
        ads = new List<HouseAdDefinition>(10);
        
        foreach (HouseAdDefinition ad in PlayerProfile.instance.HouseAds.Values)
        {
            if (ad.active && ad.imageUrl.StartsWith(match))
            {
                ads.Add(ad);
            }
        }
        
        adStep = 1;
        adNext = true;
        
        if (preload)
        {
            // A first Preload call for an index only starts its download and shows nothing.
            for (int i = 0, c = ads.Count; i < c; ++i)
            {
                Preload(i, false);
            }
        }
    }
    
    /// <summary>
    /// Returns one marker per ad, with the filled one at index; e.g. index 1 and count 3 give off,
    /// on, off. When index is count or more, the filled marker is still appended, so the result has
    /// index+1 characters.
    /// </summary>
    public static string BuildIndexText(int index, int count)
    {
        string on = "•";
        string off = "◦";
        string result = string.Empty;
        
        int i = 0;
        while (i < index)
        {
            result += off;
            ++i;
        }
        
        result += on;
        ++i;
        
        while (i < count)
        {
            result += off;
            ++i;
        }
        
        return result;
    }
    
    /// <summary>
    /// Moves one ad's image through states across calls: absent (start a download), downloading (on
    /// completion store a sprite-only entry, or on error drop the entry and wait 5 s before
    /// retrying), and ready (show it when show is true). task is the copy read before any update,
    /// so a download that just finished is shown only on a later call. Returns true only when it
    /// shows.
    /// </summary>
    public bool Preload(int index, bool show)
    {
        HouseAdDefinition ad = ads[index];
        WWWSprite task;
        bool shown = false;
        
        if (!adSprites.TryGetValue(ad.id, out task))
        {
            string ext = System.IO.Path.GetExtension(ad.imageUrl);
            string localised = TextBible.instance.GetLocalisedFilename(System.IO.Path.GetFileNameWithoutExtension(ad.imageUrl));
            // Builds houseads/<url directory>/<localised file name><extension> before mapping the
            // path through BuildVersion.
            string path = string.Format("houseads/{0}/{1}{2}", System.IO.Path.GetDirectoryName(ad.imageUrl), localised, ext);
            path = BuildVersion.GetCloudFrontPath(path);
            
            Debug.Logf("house ads: download {0} starting: {1}", ad.id, path);
            
            adSprites[ad.id] = new WWWSprite { www = new WWW(path) };
        }
        else
        {
            if (task.www != null && task.www.isDone)
            {
                if (!string.IsNullOrEmpty(task.www.error))
                {
                    Debug.LogWarningf("house ads: download {0} error: {1}", ad.id, task.www.error);
                    adSprites.Remove(ad.id);
                    // With the entry gone, the next call after this 5-second wait starts the
                    // download again.
                    adTimer = 5f;
                }
                else
                {
                    Debug.Logf("house ads: download {0} complete: {1}", ad.id, ad.imageUrl);
                    Texture2D t = task.www.texture;
                    adSprites[ad.id] = new WWWSprite { sprite = Sprite.Create(t, new Rect(0f, 0f, t.width, t.height), Vector2.zero) };
                }
                
                // The WWW is disposed after either outcome; the replacement entry no longer refers
                // to it.
                task.www.Dispose();
            }
            
            if (task.sprite != null)
            {
                if (show)
                {
                    Debug.Logf("house ads: show sprite {0}", ad.id);
                    adSprite = task.sprite;
                    adIndexText = BuildIndexText(adIndex, ads.Count);
                    // Holds this ad for 30 s, then steps forward. With a single ad adNext becomes
                    // false, so the timer stops and the banner stays put.
                    adTimer = 30;
                    adStep = 1;
                    adNext = ads.Count > 1;
                    shown = true;
                }
            }
        }

        return shown;
    }
    
    /// <summary>
    /// Each time the timer expires, any pending step is applied with wrap-around in both
    /// directions: with 4 ads, stepping back from 0 gives 3 and stepping forward from 3 gives 0.
    /// While the current image is not ready, the timer stays at or below zero, so every later frame
    /// retries until Preload shows it and resets the timer to 30.
    /// </summary>
    public void Update()
    {
        if (adNext && ads != null && ads.Count > 0)
        {
            if ((adTimer -= Time.deltaTime) <= 0f)
            {
                if (adStep != 0)
                {
                    Debug.Logf("house ads: step {0} from {1}", adStep, adIndex);
                    if (adStep < 0)
                        adIndex = (adIndex <= 0 ? ads.Count : adIndex) - 1;
                    else
                        adIndex = (adIndex + 1) % ads.Count;
                    adStep = 0;
                }
                
                int i = adIndex;
                
                if (ads.Count > 0)
                    Preload(i, true);

                if (ads.Count > 1)
                    Preload((i + 1) % ads.Count, false);
            }
        }
    }
    
    /// <summary>
    /// Marks the current ad as seen and returns its "screen" action through act. The ad is marked
    /// as opened only when timesToShow is positive and timesSeen has reached it.
    /// </summary>
    public bool Click(out string act)
    {
        HouseAdDefinition ad = ads[adIndex];
        
        ad.MarkAsSeen();
        
        if (ad.actions.TryGetValue("screen", out act))
        {
            Debug.Logf("house ads: screen action for ad #{0}: {1}", ad.id, act);
            
            if (ad.timesToShow > 0 && ad.timesSeen >= ad.timesToShow)
            {
                ad.MarkAsOpened();
            }
            
            return true;
        }
        
        Debug.Logf("house ads: no screen action for ad #{0}", ad.id);
        return false;
    }
    
    /// <summary>
    /// d is the step direction from the swipe, +1 or -1. Zeroing the timer makes the next Update
    /// step by d at once.
    /// </summary>
    public bool Dismiss(int d)
    {
        Debug.Logf("house ads: dismiss");
        if (ads.Count < 2)
            return false;   // don't allow user to delete the last ad
        adTimer = 0;
        adStep = d;
        return true;       
    }
}

public class PromoBanner : MonoBehaviour, IEventSystemHandler, IPointerClickHandler, IBeginDragHandler, IDragHandler, IEndDragHandler
{
    public delegate void ClickAction();
	public delegate bool DismissAction(int d);
    
    /// <summary>
    /// Pointer travel in pixels that makes _dragDist equal 1; a dismiss needs a tenth of it, e.g.
    /// 30 px at the default 300.
    /// </summary>
    public float swipeDistance = 300f;
    public bool swipeAway = true;
    public Image image;
    public ClickAction onClick;
    public DismissAction onDismiss;
    public UISpotEffectOnCue onClickSpot;
    public UISpotEffectOnCue onDismissSpot;
    
    private Vector2  _dragStart;
    private float    _dragDist;
    private float    _dragTime;
    /// <summary>
    /// 1 while dragging, -1 while the offset eases back to rest, 0 when idle.
    /// </summary>
    private int      _dragging;
    private float    _fadeTime;
    /// <summary>
    /// 1 fades the image in, -1 fades it out.
    /// </summary>
    private int      _fading;
    private int      _current;

    /// <summary>
    /// Starts the new sprite fully transparent with drag state cleared, so Update fades it in from
    /// rest.
    /// </summary>
    public void SetSprite(Sprite s)
    {
        Debug.Logf("promo banner: set sprite? {0}", s != null ? "Y" : "N");
        image.sprite = s;
        image.color = new Color(1f, 1f, 1f, 0f);
        image.preserveAspect = true;
        image.enabled = true;

        _dragDist = 0f;
        _dragTime = 0f;
        _dragging = 0;

        _fadeTime = 0f;
        _fading = 1;
    }
    
	public void OnBeginDrag(PointerEventData data)
	{
        _dragStart  = data.position;
        _dragDist   = 0;
        _dragging   = 1;
	}

	public void OnDrag(PointerEventData data)
	{
        // Counts travel in any direction as a fraction of swipeDistance; e.g. 150 px at 300 gives
        // 0.5.
        _dragDist = (data.position - _dragStart).magnitude / swipeDistance;
	}

	public void OnEndDrag(PointerEventData data)
	{
        Vector2 pos = data.position;

        float   dx = pos.x - _dragStart.x;
        float   dy = pos.y - _dragStart.y;

        // A dismiss needs at least a tenth of swipeDistance and a mostly horizontal swipe. The
        // sign of dx is passed to onDismiss, so a rightward swipe gives 1.
        if (_dragDist >= 0.1f && Mathf.Abs(dx) > Mathf.Abs(dy))
        {
            _dragging = 0;
            _fading = -1;
            if (onDismiss != null)
            {
                // true == user situation allowed dismiss, don't queue last ad, etc
                if (onDismiss(Mathf.RoundToInt(Mathf.Sign(dx))))
                {
                    if (onDismissSpot != null)
                        onDismissSpot.Cue();
                }
                else
                {
                    // A refused dismiss springs the banner back and fades it in again. With no
                    // onDismiss set, the banner keeps its offset and fades out.
                    _dragging = -1;
                    _fading = 1;
                }
            }
        }
        else
        {
            _dragging = -1;
        }
	}

	public void OnPointerClick(PointerEventData data)
	{
        // Ignores the click when the pointer moved a tenth of swipeDistance or more, so a drag
        // does not also count as a tap.
        if (_dragDist < 0.1f)
        {
            if (onClickSpot != null)
                onClickSpot.Cue();
		    if (onClick != null) 
            {
                onClick();
            }
        }
	}

	/// <summary>
	/// _dragTime trails _dragDist and drives both the offset and the fade. With swipeAway the
	/// banner moves up by as much as 16 times its height, e.g. 1.6 heights at _dragTime 0.1. Fading
	/// out takes priority over dragging, which takes priority over fading in. While dragging, alpha
	/// drops from 1 at _dragTime 0.5 to 0 at 1.
	/// </summary>
	protected void Update()
	{
        RectTransform rt = (RectTransform) transform;

        if (_dragging < 0)
        {
            // Eases toward 0 each frame, and snaps to exactly 0 to end the spring-back once it is
            // close enough.
            if (Mathf.Approximately(_dragDist = Mathf.Lerp(_dragDist, 0f, Time.deltaTime * 8f), 0f)) 
            {
                _dragDist = 0f;
                _dragging = 0;
            }
        }

        _dragTime = Mathf.Lerp(_dragTime, _dragDist, Time.deltaTime * 8f);

        if (swipeAway)
            rt.anchoredPosition = new Vector2(0f, Mathf.Lerp(0f, rt.sizeDelta.y * 16f, _dragTime));

        if (_fading < 0)
            _fadeTime = Mathf.Lerp(_fadeTime, 0f, Time.deltaTime * 16f);
        else if (_dragging > 0)
            _fadeTime = Mathf.Lerp(_fadeTime, 1f - Mathf.Max(0f, (_dragTime - 0.5f) * 2f), Time.deltaTime * 16f);
        else if (_fading > 0)
            _fadeTime = Mathf.Lerp(_fadeTime, 1f, Time.deltaTime * 4f);

        image.color = new Color(1f, 1f, 1f, _fadeTime);
	}
}
