/*
 * Overrides values read from a CSV table with tuning data. The first indexCount columns of each
 * record are joined into a key, and each later column is looked up in that key's record by its
 * header name. The header record passes through unchanged, because isHeaderComplete only becomes
 * true at NextRecord. The typed overloads parse the original token when no override exists.
 */
using UnityEngine;
using Brameren;
using System.Collections.Generic;
using System.Globalization;

public class MetaCsvTuner : CsvTuner, ParseCsvModifier
{
  public bool isHeaderComplete = false;

  public MetaCsvTuner(Dataset data, string file)
  : base(data, file)
  {}
  
  /// <summary>
  /// The cookie saves the key-building position so SetCookie can restore it.
  /// </summary>
  public void GetCookie(out MetaCsvTunerCookie c)
  {
    c.index = currentIndex;
    c.count = currentIndexCount;
  }
  
  public void SetCookie(MetaCsvTunerCookie c)
  {
    currentIndex = c.index;
    currentIndexCount = c.count;
  }
  
  /// <summary>
  /// Called between records; clears the key so the next record builds it afresh.
  /// </summary>
  public void NextRecord()
  {
    currentIndex = null;
    currentIndexCount = 0;

    isHeaderComplete = true;
  }
  
  public void GetModifiedRecordValue(ParseCsv p, out float v, float dv)
  {
    string fv = GetModifiedRecordValue(p);
    // Float and double overrides parse with the invariant culture; the integer and bool overloads
    // use default parsing.
    v = (fv == null) ? p.value.ToFloat(p.token, dv) : float.Parse( fv, CultureInfo.InvariantCulture );
  }

  public void GetModifiedRecordValue(ParseCsv p, out double v, double dv)
  {
    string fv = GetModifiedRecordValue(p);
    v = (fv == null) ? p.value.ToDouble(p.token, dv) : double.Parse( fv, CultureInfo.InvariantCulture );
  }

  public void GetModifiedRecordValue(ParseCsv p, out byte v, byte dv)
  {
    string fv = GetModifiedRecordValue(p);
    v = (fv == null) ? p.value.ToByte(p.token, dv) : byte.Parse( fv );
  }

  public void GetModifiedRecordValue(ParseCsv p, out short v, short dv)
  {
    string fv = GetModifiedRecordValue(p);
    v = (fv == null) ? p.value.ToShort(p.token, dv) : short.Parse( fv );
  }
  
  public void GetModifiedRecordValue(ParseCsv p, out int v, int dv)
  {
    string fv = GetModifiedRecordValue(p);
    v = (fv == null) ? p.value.ToInt(p.token, dv) : int.Parse( fv );
  }
  
  public void GetModifiedRecordValue(ParseCsv p, out long v, long dv)
  {
    string fv = GetModifiedRecordValue(p);
    v = (fv == null) ? p.value.ToLong(p.token, dv) : long.Parse( fv );
  }
  
  public void GetModifiedRecordValue(ParseCsv p, out string v, string dv)
  {
    string fv = GetModifiedRecordValue(p);
    v = (fv == null) ? p.value.ToString(p.token, dv) : fv;
  }

  public void GetModifiedRecordValue(ParseCsv p, out bool v, bool dv)
  {
    string fv = GetModifiedRecordValue(p);
    v = (fv == null) ? p.value.ToBool(p.token, dv) : bool.Parse(fv);
  }
  
  /// <summary>
  /// Returns null, meaning keep the original, when enabled is false, on the header, while reading
  /// key columns, or when no override exists. With indexCount 2, a record gun,3,10 builds the key
  /// gun|3, then looks up header[2] for the third column.
  /// </summary>
  string GetModifiedRecordValue(ParseCsv p)
  {
    // For "pass-through" - unchanged tables (e.g. tut -> tut)
    if (!enabled || !isHeaderComplete)
      return null;
    
    // Check the values to index our table
    if (currentIndexCount < indexCount)
    {
      // Find the index levels
      if (currentIndex == null)
        currentIndex = p.value.ToString(p.token, string.Empty);
      else
        currentIndex = string.Format("{0}|{1}", currentIndex, p.value.ToString(p.token, string.Empty));
      
      ++currentIndexCount;
      return null;
    }
    
    // Else find the (next) value
    int h = currentIndexCount++;
    
    // Try to get the record referred to by the key
    Dictionary<string, string> record;
    if (!data.TryGetValue(currentIndex, out record))
      return null;
    
    // Then get the value referred to by the header
    string v;
    if (!record.TryGetValue(p.header[h], out v))
      return null;
    
    return v;
  }
}
