/*
 * Stores ints and floats as 4-byte slots in a byte list, with each byte inverted by 0xff and
 * spread across a 16-byte block, so no value sits in memory as its plain bytes. Add returns the
 * slot index, Update rewrites a slot, and GetInt or GetFloat read a slot back through a 4-byte
 * scratch buffer that is refilled with 0xff afterwards. With the parameterless constructor,
 * Initialise must run before any other call.
 */
using System;
using System.Collections.Generic;
using Brameren;

// simple/lazy inefficiency obfuscation of numbers & floats to defeat
// cheaters, while maintaining continuous reads/writes
public class ObscureData
{
    private List<byte> _data;
    /// <summary>
    /// Number of slots handed out so far, which is also the index the next Add returns.
    /// </summary>
    private int _stored;

    private readonly byte[] _cache = new byte[4];

    // constructor -----------------------------
    public ObscureData()
    {
    }

    public ObscureData( int estimatedWordCapacity )
    {
        Initialise(estimatedWordCapacity);
    }

    // interface -------------------------------
    public void Initialise( int estimatedWordCapacity )
    {
        // Sets capacity only: the list starts empty and grows 16 bytes at a time in AddBlock.
        _data = new List<byte>(4*(estimatedWordCapacity+3)); // 4 bytes per word
        Clear();
    }

    public void Clear()
    {
        _data.Clear();
        _stored = 0;
    }

    public int Add(int val)
    {
        byte[] bytes = BitConverter.GetBytes(val);
        return Add(bytes);
    }

    public int Add(float val)
    {
        byte[] bytes = BitConverter.GetBytes(val);
        return Add(bytes);
    }

    public void Update(int slot, int val)
    {
        byte[] bytes = BitConverter.GetBytes(val);
        Write(slot, bytes);
    }

    public void Update(int slot, float val)
    {
        byte[] bytes = BitConverter.GetBytes(val);
        Write(slot, bytes);
    }

    public int GetInt(int slot)
    {
        FillCache(slot);
        int value = BitConverter.ToInt32(_cache,0);
        ClearCache();
        return value;
    }

    public float GetFloat(int slot)
    {
        FillCache(slot);
        float value = BitConverter.ToSingle(_cache,0);
        ClearCache();
        return value;
    }
        
    private void AddBlock()
    {
        for (int i=0; i<16; i++)
            _data.Add(0);
    }

    private void Write(int slot, byte[] bytes)
    {
        int outerBlock = (slot/4);
        int offset = (slot%4);
        for (int x=0; x<4; x++)
        {
            int obcase = (x);
            int inblok = (offset+x)%4;
            // Byte x of a slot goes to row x of its block at column (offset+x)%4. Slot 5 lands at
            // indices 17, 22, 27 and 28, and the four slots of a block never collide.
            _data[ (4*outerBlock+obcase)*4 + inblok ] = (byte)(bytes[x]^(byte)0xff);
        }
    }

    private int Add(byte[] bytes)
    {
        int blockCount = _data.Count/16;
        int slotCount  = 4*blockCount;

        // A new block is appended when every slot in the existing blocks is taken, that is, when
        // _stored is 0, 4, 8 and so on.
        if (slotCount==_stored)
            AddBlock();

        Write(_stored, bytes);

        return _stored++;
    }

    private void FillCache(int slot)
    {
        int outerBlock = slot / 4;
        int offset     = slot % 4;
            
        for (int x = 0; x < 4; x++)
        {
            int obcase = x;
            int inblok = (offset + x) % 4;
            _cache[ x ] = (byte)(_data[ (4 * outerBlock + obcase) * 4 + inblok ] ^ (byte)0xff);
        }
    }

    private void ClearCache()
    {
        _cache[ 0 ] = _cache[ 1 ] = _cache[ 2 ] = _cache[ 3 ] = (byte)0xff;
    }
}


public static class ObscureDataHelper
{
    public static int ReadFloatSlot(this ObscureData data, ParseCsv csv)
    {
        float value = 0f;
        csv.Read(ref value);
        return data.Add(value);
    }

    public static int ReadIntSlot(this ObscureData data, ParseCsv csv)
    {
        int value = 0;
        csv.Read(ref value);
        return data.Add(value);
    }
}
