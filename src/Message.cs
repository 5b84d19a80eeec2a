/*
 * Builds inbox messages from server data sections. Message reads the shared fields; InboxMessage
 * also localises the text of some categories, parses the sender and sorts the attached items into
 * commodities, bundles and currencies. The subclasses then read the resulting Text as a commodity
 * name, a season record, an achievement ID or a challenge ID.
 */
using UnityEngine;
using Brameren;
using System.Collections.Generic;


public class Message
{
  public int Id;
   
  public string    Text;
  public string    Category;
  public long      Timestamp;
  /// <summary>
  /// Read status taken from isRead as an int.
  /// </summary>
  public int       Read;

  /// <summary>
  /// Missing fields fall back to null strings and zero numbers.
  /// </summary>
  public Message(DataSection ds)
  {
    string tmpTxt;
    ds.Get("ctg" , out tmpTxt,(string) null); 
    Category = tmpTxt;

    ds.Get("text",out tmpTxt,(string)null);
    Text = tmpTxt;

    int tmpId;
    ds.Get("id", out tmpId, 0);
    Id = tmpId;

    ds.Get("isRead",out tmpId,0);
    Read = tmpId;

    long tmpStamp;
    ds.Get("time",out tmpStamp, 0L);
    Timestamp = tmpStamp;
  }
}

public class InboxMessage: Message
{
  public List<Constants.Commodity>   Commodities;
  public List<int>                   CommodityCounts;

  public List<Constants.ProductBundle> Bundles;
  public List<int>                     BundleCounts;

  public Dictionary< string, int >     Currencies;
  public Dictionary< string, int >     RawItemList;

  public string From;
  public string FromUserID;
  
  public InboxMessage(DataSection ds)
  : base(ds)
  {

    Commodities      = new List<Constants.Commodity>();
    CommodityCounts  = new List<int>();
    Bundles          = new List<Constants.ProductBundle>();
    BundleCounts     = new List<int>();

    Currencies       = new Dictionary<string, int>();
    Dictionary<string,int> commList = new Dictionary<string,int>();

    // Items arrive as a name-to-count map; an empty section leaves it empty.
    if(!ds.IsEmpty("items"))
      ds.Get("items",commList);

    // tb system message hack.
    //
    if(Category == "tb" ||  Category == "tut")
    {
      string volume = "server_messages_text";
      string rt     = string.Empty;

      // PASSING PARAMS
      // FORMWAT = key,param1,param2...
      // If we need to pass some more info from the server. 
      //
      string[] messageParams = Text.Split(',');
      // Text has the form key,param1,param2; a key written volume:key also picks the text volume.
      // For example vol:KEY,5 looks up KEY in vol and formats it with 5 as {0}.
      if(messageParams[0].IndexOf(':') >= 0)
      {
        string[] parts = messageParams[0].Split(':');
        volume         = parts[0];
        messageParams[0]= parts[1];
      }
      
      string m = GetText(messageParams[0],volume);
      if(messageParams.Length > 1)
      {
        string[] parms = new string[ messageParams.Length - 1 ];
        for(int i = 1 ; i < messageParams.Length; ++i)
          parms[i-1] = messageParams[i];
        rt = string.Format(m,parms);
      }
      else
        rt = m;
      
      Text = rt;
    }
    else if (Category == "sr")
    {
      // Here Text is a season ID; a known season replaces it with the localised end message, using
      // the reward wording only when items are attached.
      if (Constants.GetSeason(Text) != null)
      {
        if (commList.Count > 0)
          Text = string.Format(TextBible.instance.GetText("server_messages_text", "RANK_SEASON_END_MESSAGE"), Constants.GetSeason(Text).title);
        else
          Text = string.Format(TextBible.instance.GetText("server_messages_text", "RANK_SEASON_END_MESSAGE_NO_REWARD"), Constants.GetSeason(Text).title);
      }
    }
    if(!ds.IsEmpty("from"))
    {
      ds.Get("from",out From,(string)null);
      // A sender written |id|name splits into an empty first part, the user ID and the display
      // name.
      if (From.StartsWith("|"))
      {
        string[] temp = From.Split('|');
        FromUserID = temp[1];
        From = temp[2];
      }
    }
    if( string.IsNullOrEmpty(From) )
      From = "Admin";

    RawItemList = commList;
    // Each item name is tried as a commodity first, then as a bundle; anything else is kept as a
    // currency amount.
    foreach(var item in commList)
    {
      Constants.Commodity comm = Constants.FetchCommodity(item.Key);
      Constants.ProductBundle bndl = Constants.FetchBundle(item.Key);
      int count  = item.Value;

      if(comm != null)
      {
        Commodities.Add(comm);
        CommodityCounts.Add(count);
      }
      else if(bndl != null)
      {
        Bundles.Add(bndl);
        BundleCounts.Add(count);
      }
      else
        Currencies[item.Key] = item.Value;
    }
  }


  string GetText( string key, string vol = "server_messages_text")
  {
    return TextBible.instance.GetText(vol,key);
  }
}

// these classes don't need additional information right now
public class GadgetMessage: Message
{
  public GadgetMessage( DataSection ds )
  : base(ds)
  {}

  /// <summary>
  /// Text is taken as the commodity name.
  /// </summary>
  public Constants.Commodity Commodity
  {
    get { return Constants.FetchCommodity(Text);}
  }
}

public class SeasonMessage : InboxMessage
{
  public bool startSeason { get; private set; }
  private string _seasonID;
  private int _customers;
  private string _seasonDisplayRank;
  private string _seasonEliteRank;
  public string seasonID { get { return _seasonID; } }
  public string seasonDisplayRank { get { return _seasonDisplayRank; } }
  public int customers { get { return _customers; } }
  public string seasonEliteRank { get { return _seasonEliteRank; } }

  public SeasonMessage(DataSection ds, bool start) : base(ds) 
  {
    // Text, after InboxMessage has processed it, is read as seasonID:customers:eliteRank; missing
    // parts become empty or 0, and a non-numeric customers part makes int.Parse throw.
    string[] seasonData = this.Text.Split(':');
    this.startSeason = start;
    _seasonID = (seasonData.Length > 0) ? seasonData[0] : string.Empty;
    _customers = (seasonData.Length > 1) ? int.Parse(seasonData[1]) : 0;
    _seasonEliteRank = (seasonData.Length > 2) ? seasonData[2] : string.Empty;
    // The displayed rank is computed from the customer count and put into the shared short rank
    // format.
    _seasonDisplayRank = string.Format(TextBible.instance.GetText("general_text", "RANK_SHORTEST"), Constants.ComputePlayerRankForDisplay(_customers));
  }
}

public class AchievementMessage : InboxMessage
{
  public AchievementMessage(DataSection ds) : base(ds) {}

  public string AchievementID { get {return Text;} }
}

public class ChallengeMessage : InboxMessage
{
  public ChallengeMessage(DataSection ds) : base(ds) {}

  public string ChallengeID { get {return Text;} }
}
