/*
 * Prepares the loading splash in one coroutine. It shows the spinner and hides the label and
 * picture, frees unused assets, collects garbage and warms up shaders. Then it looks up the map
 * for the network's next level, shows its display name or "???", and loads that map's loading
 * picture. The picture appears only if a sprite was found.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Brameren;
using UnityEngine;
using UnityEngine.UI;

namespace DALBEVEL
{
public class LoadSplash : MonoBehaviour 
{
    public ShaderVariantCollection shaderCollection;
    public GameAssets assets;
    public Text text;
    public Image loadingImage;
    public Spinner spinner;
    public bool loadImageAsync;
        
    protected IEnumerator Start()
    {
        if (null != spinner)
        {
            spinner.Show();
        }

        text.gameObject.SetActive(false);
        loadingImage.gameObject.SetActive(false);

        // Yielding the unload operation makes the coroutine wait until unused assets are released
        // before collection and shader warm-up run.
        yield return Resources.UnloadUnusedAssets();
        GC.Collect();

        if (null != shaderCollection)
        {
            long tick = 0L;
            double secs = 0;
            shaderCollection.WarmUp();
        }

        NetworkController network = NetworkController.FindOrCreate();
            
        Constants.MapInfo mapInfo = Constants.GetMapInfo(network.nextLevel);
        text.text = (null == mapInfo) ? "???" : mapInfo.DisplayName;
        text.gameObject.SetActive(true);

        if ((null != mapInfo) && !String.IsNullOrEmpty(mapInfo.LoadingImage))
        {
            Sprite sprite = null;
                
            // The async branch spreads the load over frames, while Resources.Load blocks this
            // frame. A missing or non-Sprite asset leaves the image hidden either way.
            if (this.loadImageAsync)
            {
                ResourceRequest coLoad = Resources.LoadAsync(mapInfo.LoadingImage, typeof(Sprite));
                yield return coLoad;
                sprite = coLoad.asset as Sprite;
            }
            else
            {
                sprite = Resources.Load<Sprite>(mapInfo.LoadingImage);
            }

            if (null != sprite)
            {
                loadingImage.sprite = sprite;
                loadingImage.gameObject.SetActive(true);
            }
        }
    }
}
}
