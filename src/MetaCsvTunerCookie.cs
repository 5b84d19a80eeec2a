/*
 * Pairs a string index with an int count.
 */
using UnityEngine;



public struct MetaCsvTunerCookie {
  public string index;
  public int count;
}
