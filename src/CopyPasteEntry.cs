using UnityEngine;
using System;
using System.Runtime.Serialization.Formatters.Binary;
using System.IO;
using System.Linq;


/// <summary>
///  Stores the data for a single copy paste entry. Including name, size, data, cubedata etc.
/// </summary>
public class CopyPasteEntry
{
    public eInjectionType meInjectionType;
    public int mnVolume;
    public int mnMass;
    public DateTime mCreationTime;
    public ushort[,,] maData;
    public CubeData[,,] maCubeData;
    public string mnAuthor = "ExampleBuilder";
    public string mName = "Unnamed CopyPaste Object";
    public int mnX = -1, mnY = -1, mnZ = -1;

    /// <summary>
    /// Prepares this entry for a copy by allocating empty data of the given size.
    /// </summary>
    /// <param name="lnX"></param>
    /// <param name="lnY"></param>
    /// <param name="lnZ"></param>
    public void Prepare(int lnX, int lnY, int lnZ)
    {
        mnX = lnX;
        mnY = lnY;
        mnZ = lnZ;
        maData = new ushort[mnX, mnY, mnZ];
        maCubeData = new CubeData[mnX, mnY, mnZ];
        // A size of zero on any axis gives a volume of 0 and no cells.
        mnVolume = mnX * mnY * mnZ;
        mnMass = 0;
        for (int x = 0; x < mnX; x++)
            for (int y = 0; y < mnY; y++)
                for (int z = 0; z < mnZ; z++)
                {
                    maData[x, y, z] = 0;
                    maCubeData[x, y, z] = new CubeData();
                }
    }

    public void Clear()
    {
        mnX = mnY = mnZ = -1;
        maData = null;
        maCubeData = null;
        mnVolume = mnMass = 0;
    }

    /// <summary>
    /// Turns this entry into a binary and flushes it to disk.
    /// </summary>
    /// <param name="cpPath"></param>
    public void Save(string cpPath)
    {
        string dest = cpPath + Path.DirectorySeparatorChar + mName + CopyPasteManager.COPY_PASTE_EXT;
        Stream stream = File.Open(dest, FileMode.Create);
        BinaryWriter writer = new BinaryWriter(stream);

        writer.Write(mName);
        writer.Write(mnX);
        writer.Write(mnY);
        writer.Write(mnZ);

        // Order is x, then y, then z, each block as type, flags, value; Load reads in the same
        // order, so both loops must change together.
        for (int x = 0; x < mnX; x++)
            for (int y = 0; y < mnY; y++)
                for (int z = 0; z < mnZ; z++)
                {
                    writer.Write(maData[x, y, z]);
                    writer.Write(maCubeData[x, y, z].meFlags);
                    writer.Write(maCubeData[x, y, z].mValue);
                }

        writer.Close();
        stream.Close();
    }

    /// <summary>
    /// Loads a binary copypaste entry from disk.
    /// </summary>
    /// <param name="cpPath"></param>
    public void Load(string cpPath)
    {
        string dest = cpPath + Path.DirectorySeparatorChar + mName + CopyPasteManager.COPY_PASTE_EXT;
        Stream stream = File.Open(dest, FileMode.Open);
        try
        {
        mCreationTime = File.GetCreationTime(dest);
        BinaryReader reader = new BinaryReader(stream);

        // The stored name is read only to advance the stream; mName keeps the value used to build
        // the file path.
        reader.ReadString();
        mnX = reader.ReadInt32();
        mnY = reader.ReadInt32();
        mnZ = reader.ReadInt32();

        if (mnX < 0)
            Debug.LogError("Entry " + mName + " invalid, negative X size?");
        if (mnY < 0)
            Debug.LogError("Entry " + mName + " invalid, negative Y size?");
        if (mnZ < 0)
            Debug.LogError("Entry " + mName + " invalid, negative Z size?");

        // Any negative axis aborts the load and leaves the entry cleared, with sizes at -1.
        if (mnX < 0 || mnY < 0 || mnZ < 0)
        {
            reader.Close();
            Clear();
            return;
        }

        // Each block is stored as a ushort type, a byte of flags and a ushort value.
        long blocksInFile = (stream.Length - stream.Position) / 5;
        // Bounds check written as repeated division so it cannot overflow: with 1000 bytes after
        // the header, blocksInFile is 200, and a 10x5x5 entry passes (10 <= 200/5/5 = 8 fails, so
        // it is rejected). Zero-sized axes skip the check and load an empty entry.
        if (mnX > 0 && mnY > 0 && mnZ > 0 && mnX > blocksInFile / mnY / mnZ)
        {
            Debug.LogError("Entry " + mName + " invalid, size larger than file contents?");
            reader.Close();
            Clear();
            return;
        }

        // Prepare reallocates both arrays and creates a CubeData per cell; the read loop below
        // writes into those instances, so it must run first.
        Prepare(mnX, mnY, mnZ);

        mnMass = 0;
        for (int x = 0; x < mnX; x++)
            for (int y = 0; y < mnY; y++)
                for (int z = 0; z < mnZ; z++)
                {
                    maData[x, y, z] = reader.ReadUInt16();
                    maCubeData[x, y, z].meFlags = reader.ReadByte();
                    maCubeData[x, y, z].mValue = reader.ReadUInt16();

                    // Every block whose type is not 1 counts toward mass, so mass is a count of
                    // blocks, not a weight.
                    if(maData[x, y, z] != 1)
                        mnMass++;
                }
        }
        finally
        {
            stream.Close();
        }
    }

  
    
}
