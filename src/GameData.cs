using UnityEngine;
using System.Collections;
using Brameren;
using System.Collections.Generic;

// This class is intended to be an 'autoload' script (see 'GameData-' prefabs).
// It manages downloading and organising the various tables of data required by the game.
//
// GameData is made a singleton to keep nicer semantics for accessing data from static classes when required
public class GameData : MonoBehaviour
{
  private const string NameRequiredByGu3Activity = "Gu3Services";

  public static GameData Instance { get; private set; }
  public bool          Ready { get; private set; }

  public Brameren.IAP InAppPurchases { get; private set; }

  public TextAsset _fakeIAP;

  bool _loading;

  protected void Awake()
  {
    // The object is renamed to the fixed name the Brameren activity needs.
    name = NameRequiredByGu3Activity;

    // A second instance only logs an error, and Instance keeps pointing at the first one.
    if (null == Instance) {
      Instance = this;
    } else {
      UnityEngine.Debug.LogError("Too many GameData instances exist");
    }
    InAppPurchases = GetComponent<Brameren.IAP>();
  }

  protected void Start()
  {
    Meta meta = Meta.Instance;
    if (null != meta) {
      transform.SetParent(meta.transform, false);
    }
  }

  protected void OnDestroy()
  {
    if (Instance == this) {
      Instance = null;
    }
  }

  // Go ahead and download the Constants and User, etc data
  public void Initialise(bool force=false)
  {
    // This does nothing once data is ready unless forced, and it is ignored while a load is
    // running.
    if (!Ready || force) {
      if (!_loading) {
        StartCoroutine(LoadData());
      }
    }
  }

  IEnumerator LoadData()
  {
    _loading = true;
    Ready = false;

    TextBible bible = TextBible.instance;
    // The steps wait in order: the text bible, then Constants, then Meta. IAP needs the gold SKUs
    // from Constants and the user data set from Meta.
    while(!bible.started)
      yield return null;
    
    bible.Load(true);


    // Meta.Constants is also Constants (general purpose)
    // so only call Load (calls Brameren.Constants.Load)
    Constants.Load();
    
    while (!Constants.loaded) {
      yield return null;
    }

    while (null == Meta.Instance) {
      yield return null;
    }
    
    PlayerProfile pp = GetComponent<PlayerProfile>();
    pp.enabled = true;



    InitialiseIAP();
    _loading = false;
    // Ready is set even when IAP setup logged an error and returned early.
    Ready = true;
  }


  // grab the Gold Sku's from Constants (Server passes these along when we call Constants.Load).
  void InitialiseIAP()
  {
    UnityEngine.Debug.Log("InitialiseIAP: BEGIN");

    List<Constants.CurrencySKU> goldSKUs = Constants.Currencies.GoldSKUs;
    if (null == goldSKUs) {
      UnityEngine.Debug.LogError("Gold SKUs are not loaded");
      return;
    }

    List<Brameren.IAP.SKU> skuList = new List<Brameren.IAP.SKU>(goldSKUs.Count);
    foreach (Constants.CurrencySKU cs in goldSKUs) {
      if (null == cs) {
        UnityEngine.Debug.LogError("Null entry found in gold SKUs");
        continue;
      }
      skuList.Add(cs.sku);
    }

    Brameren.IAP iap = InAppPurchases;
    if (null != iap) {
      iap.userData = Meta.Instance.FindDataSet("user");
      iap.Init(skuList);
    } else {
      UnityEngine.Debug.LogError("IAP module is not initialised");
      return;
    }
    UnityEngine.Debug.Log("InitialiseIAP: END");

  }
}
