/*
 * Saves and loads custom-object designs and the slot table as binary files. A design is encoded
 * into one fixed shared buffer through a MemoryStream with a paired BinaryWriter and BinaryReader,
 * then written to the server's world folder, the local player's library folder, or both. Loading
 * reads a file back into that buffer and decodes it into a CustomObjectDesign.
 * CreateServerDirectory and CreateLibraryDirectory set the two path prefixes that every load and
 * save joins directly with a filename. The slot file maps buildable and non-buildable slot indices
 * to design filenames and registers a stub design with the manager for each slot in use.
 */
using UnityEngine;
using System.IO;

public class CustomObjectFile
{
    public CustomObjectFile(CustomObjectManager manager)
    {
        this.manager = manager;

        // A MemoryStream over a fixed array cannot grow, so a design whose encoding exceeds this
        // buffer makes the writer throw. The reader and writer share this one stream and its
        // position.
        serializeBuffer = new byte[4968];
        memStream = new MemoryStream(serializeBuffer);
        memWriter = new BinaryWriter(memStream);
        memReader = new BinaryReader(memStream);

        // LoadSlotFile requires the counts stored in the slot file to equal these two lengths
        // exactly.
        mBuildableSlotFile = new string[16385];
        mNonBuildableSlotFile = new string[21];

        // Captures the run of digits at the end of a name, which CheckDesignFilename uses to bump
        // a sequence number.
        regex = new System.Text.RegularExpressions.Regex(@"(\d+)$", System.Text.RegularExpressions.RegexOptions.CultureInvariant);
    }
    public CustomObjectManager manager;

    //serialisation
    private byte[] serializeBuffer;
    private MemoryStream memStream;
    private BinaryWriter memWriter;
    private BinaryReader memReader;

    public string mServerCustomPath;
    public string mCustomLibraryPath;

    public static string CUSTOM_EXTENSION = ".detailBlock";
    public static string LIBRARY_DIR = "Detail Block Library";
    public static string CUSTOM_DIR = "Detail Blocks";

    public string[] mBuildableSlotFile;
    public string[] mNonBuildableSlotFile;
    public static string SLOT_FILE = "detailBlockSlots.dat";
    /// <summary>
    /// Made up of a count int followed by up to 100 entries of kind, speed and size at four bytes
    /// each: 4 + 12 * 100 = 1204 bytes.
    /// </summary>
    public const int BEHAVIOUR_BLOCK_SIZE = 4 + (4 + 4 + 4) * 100;
    public const int SLOT_FILE_VERSION = 1;
    public const int CUSTOM_FILE_VERSION = 1;

    //to run ONCE that will setup the server path
    //Must be called as soon as GetWorldPath() is valid
    public void CreateServerDirectory()
    {
        if (WorldScript.mbIsServer)
        {
            //only ever create a directory if we're the server and have started making non-saving modifications to the world
            //or if we're going creative customs and we might need directories for them
            string worldPath = WorldScript.GetWorldPath();
            if (!System.IO.Directory.Exists(worldPath))
            {
                throw new System.Exception("Initialisation order exception: world path not set when trying to read customs");
            }

            // CUSTOM_DIR is appended directly to the world path. The trailing separator added
            // below lets callers append a filename the same way.
            string customPath = worldPath + CUSTOM_DIR;
            if (!System.IO.Directory.Exists(customPath))
            {
                System.IO.Directory.CreateDirectory(customPath);
                Debug.Log("Disk thread: created path " + customPath);
            }

            mServerCustomPath = customPath + Path.DirectorySeparatorChar;
        }
    }

    public void CreateLibraryDirectory()
    {
        if (!WorldScript.mbDedicated)
        {
            // Skipped on dedicated servers, where mCustomLibraryPath is then left unset.
            string customPath = Application.persistentDataPath + Path.DirectorySeparatorChar + LIBRARY_DIR;
            if (!System.IO.Directory.Exists(customPath))
            {
                System.IO.Directory.CreateDirectory(customPath);
                Debug.Log("Disk thread: created path " + customPath);
            }

            mCustomLibraryPath = customPath + Path.DirectorySeparatorChar;
        }
    }

    public void LoadSlotFile()
    {
        string slotFilePath = WorldScript.GetWorldPath() + SLOT_FILE;

        // A missing file is not an error. Only the manager's dirty flag is raised, and the slot
        // arrays keep their current contents.
        if (!System.IO.File.Exists(slotFilePath))
        {
            manager.mbSlotsDirty = true;
            Debug.Log("No slots file found");
            return;
        }

        FileStream fs = new FileStream(slotFilePath, FileMode.Open, FileAccess.Read);
        BinaryReader reader = new BinaryReader(fs);
        // The file holds a version int, then, for each table, a count int followed by that many
        // length-prefixed strings, with the buildable table first. SaveSlotFile writes the same
        // layout.
        int fileVers = reader.ReadInt32();
        if (fileVers != SLOT_FILE_VERSION)
        {
            throw new AssertException("Slot file version mismatch");
        }

        //Buildable
        int slotCount = reader.ReadInt32();
        if (slotCount != mBuildableSlotFile.Length)
        {
            throw new AssertException("count mismatch, derp?");
        }

        int usedSlots = 0;
        for (int i = 0; i < slotCount; i++)
        {
            string filename = reader.ReadString();
            
            // Empty strings mark free slots and become null in memory. Each used slot also
            // registers a stub design for its filename with the manager.
            if(filename == string.Empty)
            {
                filename = null;
            }
            else
            {
                ++usedSlots;
            }
            mBuildableSlotFile[i] = filename;

            if(filename != null)
            {
                manager.AddStubDesign(filename);
            }
        }

        // Non-Buildable
        slotCount = reader.ReadInt32();
        if (slotCount != mNonBuildableSlotFile.Length)
        {
            throw new AssertException("count mismatch, derp?");
        }

        for (int i = 0; i < slotCount; i++)
        {
            string filename = reader.ReadString();

            if (filename == string.Empty)
            {
                filename = null;
            }
            else
            {
                ++usedSlots;
            }
            mNonBuildableSlotFile[i] = filename;

            if (filename != null)
            {
                manager.AddStubDesign(filename);
            }



        }
        reader.Close();

        Debug.Log("Loaded slots file with " + usedSlots + " used slots");
    }

    public void SaveSlotFile()
    {
        string slotFilePath = WorldScript.GetWorldPath() + SLOT_FILE;

        FileStream fs = new FileStream(slotFilePath, FileMode.Create, FileAccess.Write);
        BinaryWriter writer = new BinaryWriter(fs);
        writer.Write(SLOT_FILE_VERSION);

        // Buildable
        writer.Write(mBuildableSlotFile.Length);

        for(int i = 0; i < mBuildableSlotFile.Length; ++i)
        {
            string filename = mBuildableSlotFile[i];
            // Null slots are written as empty strings, which LoadSlotFile turns back into null.
            if (filename == null)
                filename = string.Empty;
            writer.Write(filename);
        }

        // Non-Buildable
        writer.Write(mNonBuildableSlotFile.Length);

        for (int i = 0; i < mNonBuildableSlotFile.Length; ++i)
        {
            string filename = mNonBuildableSlotFile[i];
            if (filename == null)
                filename = string.Empty;
            writer.Write(filename);
        }
        
        writer.Close();

        Debug.Log("Slots file saved");
    }

    /// <summary>
    /// Appends or increments a trailing number until no file of that name exists in the server
    /// folder (when running as server) or in the library folder (when a local player is present).
    /// If 'Tree.detailBlock' is taken, the next try is 'Tree 1.detailBlock', then 'Tree 2'; 'Tree
    /// 9' becomes 'Tree 10'. The ref parameter returns the chosen name.
    /// </summary>
    public void CheckDesignFilename(ref string filename)
    {
        string dir = System.IO.Path.GetDirectoryName(filename);
        string fn = System.IO.Path.GetFileNameWithoutExtension(filename);
        string ext = System.IO.Path.GetExtension(filename);

        bool bdo = true;
        while(bdo)
        {
            bdo = false;

            // On server check server path
            if (WorldScript.mbIsServer)
            {
                string serverPath = mServerCustomPath + filename;
                if (System.IO.File.Exists(serverPath))
                    bdo = true;
            }

            // On local player check library path
            if (WorldScript.mbHasPlayer)
            {
                string libPath = mCustomLibraryPath + filename;
                if (System.IO.File.Exists(libPath))
                    bdo = true;
            }

            if (bdo)
            {
                System.Text.RegularExpressions.Match matchEnd = regex.Match(fn);

                if(matchEnd.Success)
                {
                    string s = matchEnd.Groups[1].Value;
                    int i = 0;
                    try
                    {
                        // Digits too long for an int make int.Parse throw. The error is logged and
                        // the number falls back to 0, so a name like 'Tree 99999999999' becomes
                        // 'Tree 0'.
                        i = int.Parse(s) + 1;
                    }
                    catch(System.Exception)
                    {
                        Debug.LogError("Failed to parse file sequence number after matching '" + s + "' successfully?");
                    }

                    fn = fn.Substring(0, fn.LastIndexOf(s)) + i;
                }
                else
                {
                    fn = fn + " 1";
                }

                // The directory part captured at the start is kept, so only the file name changes
                // between attempts.
                filename = Path.Combine(dir, fn + ext);
            }

            Debug.Log("Filename changed to: " + filename);            
        }
    }

    /// <summary>
    /// Picks the target filename in one of three cases. With neither name set, a name is generated.
    /// With only mNewFileName set, that name is used and cleared. With both set and different, the
    /// file is renamed, mNewFileName is cleared, and the old file is deleted after the new one is
    /// written. When both are set and equal, the existing name is reused and mNewFileName is left
    /// as it was.
    /// </summary>
    public void SaveDesign(CustomObjectDesign design)
    {
        string newDesignfilename = design.mFileName;
        bool bDelete = false;

        // Any change to the file name will be on the new_filename var
        // If we've filename already NULL and no_filename set, then new design
        if(string.IsNullOrEmpty(design.mNewFileName) && string.IsNullOrEmpty(design.mFileName) )
        {
            design.mFileName = manager.GetDesignFilename(design);
            newDesignfilename = design.mFileName;
        }

        if (!string.IsNullOrEmpty(design.mNewFileName) && string.IsNullOrEmpty(design.mFileName) )
        {
            // Deserialise may put the loaded filename on there, we'll clear it here
            newDesignfilename = design.mNewFileName;
            design.mNewFileName = null;
        }

        if(!string.IsNullOrEmpty(design.mNewFileName) && !string.IsNullOrEmpty(design.mFileName) && !design.mNewFileName.Equals(design.mFileName) )
        {
            newDesignfilename = design.mNewFileName;
            design.mNewFileName = null;
            bDelete = true;
        }

        string old_filename = design.mFileName;
        design.mFileName = newDesignfilename;

        // Serialise custom
        memStream.Seek(0, SeekOrigin.Begin);
        // Rewinding to 0 lets the shared buffer be reused. memStream.Position after serialising
        // gives the number of bytes to write to each file.
        SerialiseDesign(design, memWriter);

        //Save new file out
        if (WorldScript.mbIsServer)
        {
            string filePath = mServerCustomPath + newDesignfilename;
            FileStream fs = System.IO.File.Create(filePath);
            fs.Write(serializeBuffer, 0, (int)memStream.Position);
            fs.Close();
            Debug.Log("Design " + filePath + " saved");
        }

        // A host that is both server and player writes the same bytes to both folders.
        if (WorldScript.mbHasPlayer)
        {
            // Save local library version
            string filePath = mCustomLibraryPath + newDesignfilename;
            FileStream fs = System.IO.File.Create(filePath);
            fs.Write(serializeBuffer, 0, (int)memStream.Position);
            fs.Close();
            Debug.Log("Design " + filePath + " saved");
        }

        // Deletion comes after both writes, so the old file is still on disk if writing the new
        // one fails.
        if (bDelete && !string.IsNullOrEmpty(old_filename))
        {
            if (WorldScript.mbIsServer)
            {
                string filePath = mServerCustomPath + old_filename;
                System.IO.File.Delete(filePath);
                Debug.Log("Design " + filePath + " deleted");
            }

            if (WorldScript.mbHasPlayer)
            {
                // Delete local
                string filePath = mCustomLibraryPath + old_filename;
                System.IO.File.Delete(filePath);
                Debug.Log("Design " + filePath + " deleted");
            }
        }

        // Slot bookkeeping changes only when a file name changed or the design is new. In that
        // case the manager is given the old name alongside the design, and the slot file is marked
        // dirty.
        if (bDelete || design.mbNewDesign)
        {
            manager.StoreFileName(design, old_filename);
            manager.mbSlotsDirty = true;
        }

        design.mbNewDesign = false;
        Debug.Log("Design " + design.mFileName + " saved");
    }

    
    /// <summary>
    /// Writes a header (version, name, creator tag, usage state, dimension), then a size-prefixed
    /// block of run-length-encoded cells in flat index order, then a behaviour count and the
    /// behaviours. Requires mnDim of at least 1, because cell 0 is read before the loop.
    /// </summary>
    public void SerialiseDesign(CustomObjectDesign design, BinaryWriter writer)
    {
        writer.Write(CUSTOM_FILE_VERSION);
        writer.Write(design.mName);
        writer.Write(design.mCreatorTag);
        writer.Write((int)design.mUsageState);
        writer.Write(design.mnDim);

        //block save format
        long blockDataPosition = writer.BaseStream.Position;
        // Placeholder for the block size, patched once the encoded length is known.
        writer.Write(0);
        int i, j, k;
        j = design.mnDim;
        k = j * j * j;
        i = 0;

        // x, y and z only track the traversal to detect overrun; cells are read through the linear
        // index.
        int x = 0, y = 0, z = 0;

        ushort cubeType, new_cubetype;
        byte flags, new_flags;
        ushort cubeValue, new_cubevalue;

        int index = 0;
        cubeType = design.maCubes[index];
        flags = design.maFlags[index];
        cubeValue = design.maValues[index];
        int rep = 1;

        ++i;
        // Run length encoding
        for (; i < k; )
        {
            ++x;
            if (x == j)
            {
                x = 0;
                ++y;
                if (y == j)
                {
                    y = 0;
                    ++z;
                    if (z >= j)
                        throw new AssertException("Writing too many cubes - BUG");
                }
            }

            ++index;
            new_cubetype = design.maCubes[index];
            new_flags = design.maFlags[index];
            new_cubevalue = design.maValues[index];

            // A run is capped at 257 cells so that its count, stored as rep - 2, fits in one byte
            // (0 to 255). A run of 300 identical cells becomes one run of 257 and one of 43.
            if (cubeType == new_cubetype && flags == new_flags && cubeValue == new_cubevalue && rep < 257)
            {
                ++rep;
                ++i;
                continue;
            }
                  
            // A single cell is written as a 5-byte record. A run of two or more cells is preceded
            // by a 0xFFFF marker and a count byte, 8 bytes in all. That marker is why a cube type
            // of 0xFFFF cannot be saved.
            if (rep > 1)
            {
                // Write RLE block
                writer.Write((ushort)0xFFFF);
                writer.Write((byte)(rep - 2));
            }

            writer.Write(cubeType);
            writer.Write(flags);
            writer.Write(cubeValue);
            if (cubeType == 0xFFFF)
                throw new AssertException("cannot save cube type MAX");

            rep = 1;

            cubeType = new_cubetype;
            flags = new_flags;
            cubeValue = new_cubevalue;

            ++i;            
        }

        // The last pending cell or run is still held after the loop and is flushed here. For dim 2
        // with all eight cells identical, this writes one 8-byte run with count byte 6.
        if (rep > 1)
        {
            writer.Write((ushort)0xFFFF);
            writer.Write((byte)(rep - 2));
        }
        writer.Write(cubeType);
        writer.Write(flags);
        writer.Write(cubeValue);

        if (cubeType == 0xFFFF)
            throw new AssertException("cannot save cube type MAX");

        if (i != k)
        {
            throw new AssertException("compression failed. BUG! (" + i + " != " + k + ")");
        }

        long oldPosition = writer.BaseStream.Position;
        // The size counts only the encoded cells and excludes the 4-byte placeholder itself.
        int dataSize = (int)(oldPosition - blockDataPosition) - 4;
        writer.BaseStream.Seek(blockDataPosition, SeekOrigin.Begin);
        writer.Write(dataSize);
        writer.BaseStream.Seek(oldPosition, SeekOrigin.Begin);

        //write behaviours
        long behaviourData = writer.BaseStream.Position;
        // The count stays 0 when there are no behaviours, so the reader sees an empty list. Each
        // behaviour takes 12 bytes, written as kind, speed, size.
        writer.Write(0); //places holder so we can overwrite with actual stuff
        int numBehaviours = 0;
        for (i = 0; i < design.mBehaviours.Count; i++)
        {
            CustomObjectBehaviour behaviour = design.mBehaviours[i];
            writer.Write((int)behaviour.mBehaviour);
            writer.Write(behaviour.mSpeed);
            writer.Write(behaviour.mSize);
            numBehaviours++;
        }
        if (numBehaviours > 0)
        {
            oldPosition = writer.BaseStream.Position;
            writer.BaseStream.Seek(behaviourData, SeekOrigin.Begin);
            writer.Write(numBehaviours);
            writer.BaseStream.Seek(oldPosition, SeekOrigin.Begin);
            Debug.Log("Wrote " + numBehaviours + " behaviours");
        }
    }

    System.Text.RegularExpressions.Regex regex;

    public bool CheckDesignFile(string filename)
    {
        // Only the server folder is checked, not the local library.
        string dirPath = mServerCustomPath;
        return File.Exists(dirPath + filename);
    }

    /// <summary>
    /// Loads from the server folder; ImportDesign below loads the same format from the local
    /// library instead.
    /// </summary>
    public void LoadDesign(CustomObjectDesign design)
    {
        //regular design for server and local/shared
        LoadDesign(mServerCustomPath, design);
    }

    public void ImportDesign(CustomObjectDesign design)
    {
        LoadDesign(mCustomLibraryPath, design);
    }

    public void LoadDesign(string dirPath, CustomObjectDesign design)
    {
        string filePath = dirPath + design.mFileName;

        //not using isolated storage for silly server machines that have their path redeployed on way in
        FileStream fs = File.OpenRead(filePath);
        // A single Read of at most the buffer's length. Decoding then works from the shared
        // memStream, rewound to 0.
        int numBytesRead = fs.Read(serializeBuffer, 0, serializeBuffer.Length);
        if (numBytesRead == 0) { Debug.LogWarning("Warning, read 0 bytes from " + design.mFileName); }
        fs.Close();

        memStream.Seek(0, SeekOrigin.Begin);

        DeserialiseDesign(design, memReader);

        // The derived flags are recomputed from the freshly read behaviours.
        design.mbNewDesign = false;
        design.CalcBooleans();
    }

    /// <summary>
    /// Reverses SerialiseDesign. The design is inited with the file's dimension, so a design
    /// already inited at another size throws in Init. Cells fill in flat index order. A 0xFFFF type
    /// means the flags byte holds the run length minus 2, and the real record follows it.
    /// </summary>
    public void DeserialiseDesign(CustomObjectDesign design, BinaryReader reader)
    {
        int version = reader.ReadInt32();
        if (version != CUSTOM_FILE_VERSION)
        {
            throw new AssertException("Custom object file version mismatch!");
        }
        string name = reader.ReadString();
        string creatorTag = reader.ReadString();
        eCustomObjectUsageState usage = (eCustomObjectUsageState)reader.ReadInt32();
        int dim = reader.ReadInt32();
        int byteCount = reader.ReadInt32();
        long currentPosition = reader.BaseStream.Position;

        // The size check is skipped when the stream cannot seek, since Length is then unavailable.
        if (byteCount < 0 || (reader.BaseStream.CanSeek && byteCount > reader.BaseStream.Length - currentPosition))
        {
            throw new AssertException("Corrupted file - block data size out of range");
        }

        // Each run takes at least 8 bytes when repeated (up to 257 cubes) so the block data bounds the cube count
        if (dim <= 0 || (long)dim * dim * dim > ((long)byteCount / 8 + 1) * 257)
        {
            throw new AssertException("Corrupted file - dimension out of range");
        }

        design.Init(dim);               
        design.mName = name;
        design.mCreatorTag = creatorTag;
        design.mUsageState = usage;

        int i = 0, j = 0, k = 0;
        while (reader.BaseStream.Position < currentPosition + byteCount)
        {
            ushort cubeType = reader.ReadUInt16();
            ushort number;         

            byte newFlags = reader.ReadByte();

            int rep = 1;
            if (cubeType == 0xFFFF)
            {
                rep = newFlags + 2;
                cubeType = reader.ReadUInt16();
                newFlags = reader.ReadByte();
                number = reader.ReadUInt16();
            }
            else
            {
                number = reader.ReadUInt16();
            }

            if (cubeType == 0xFFFF)
            {
                throw new AssertException("Corrupted file - found cube type MAX");
            }

            // Decoding stops with an exception once a run would go past the last of the dim³
            // cells.
            for (int r = 0; r < rep; ++r)
            {
                if (k >= dim)
                {
                    throw new AssertException("Corrupted file - too many cubes");
                }

                int idx = k * dim * dim + j * dim + i;
                design.maCubes[idx] = cubeType;
                design.maFlags[idx] = newFlags;
                design.maValues[idx] = number;
                
                ++i;
                if (i == dim)
                {
                    i = 0;
                    ++j;
                }
                if (j == dim)
                {
                    j = 0;
                    ++k;
                }
            }

        }

        if (reader.BaseStream.Position < currentPosition + byteCount)
        {
            Debug.LogError("Disk: Failed to read all block data from serialised custom: " + name);
        }

        int numBehaviours = reader.ReadInt32();
        design.mBehaviours.Clear();
        design.mBehaviourDict.Clear();
        // Kinds are read back in stored order, with speed read before size as they were written. A
        // file that lists one kind twice throws from Dictionary.Add.
        for (int behaviourLoop = 0; behaviourLoop < numBehaviours; behaviourLoop++)
        {
            CustomObjectBehaviour behaviour = new CustomObjectBehaviour();
            behaviour.mBehaviour = (eCustomObjectBehaviours)reader.ReadInt32();
            behaviour.mSpeed = reader.ReadSingle();
            behaviour.mSize = reader.ReadSingle();
            design.mBehaviours.Add(behaviour);
            design.mBehaviourDict.Add(behaviour.mBehaviour, behaviour);
        }
    }
}
