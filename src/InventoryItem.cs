/*
 * An inventory entry with an amount and purchase, consume and sell totals, plus a list of mod
 * commodities read by index as ModBase types.
 */
using System.Collections.Generic;

public interface InventoryItem {

  Constants.Commodity commodity {get;}
  int amount {get;}
  int totalPurchased {get;}
  int totalConsumed {get;}
  int totalSold {get;}
  int maxMods {get;}
  IList<Constants.Commodity> mods {get;}

  T GetMod<T>(int index) where T : ModBase;
  int GetModIndex<T>(T mod) where T : ModBase;

}
