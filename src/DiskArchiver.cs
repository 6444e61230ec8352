/*
 * Saves, loads and checks the voxel world's segments on disk. Each segment is serialised into one
 * shared scratch buffer and then written either into a per-archive zip or into a cache folder
 * beside that zip, with a CRC text file next to the data. Loading goes the other way, reading
 * bytes into the same buffer and deserialising them into the segment. A one-off conversion walks
 * every cache folder, backup zip and live zip in turn, writes the missing CRC files, and moves
 * unreadable files into a timestamped Recovery folder. CreateDirectories must run first, because
 * every segment path is built from the mSegmentPath it sets.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;
using Ionic.Zip;
using Ionic.Zlib;

public class DiskArchiver
{
    /// <summary>
    /// Reads and writes segments only through memWriter and memReader, so its input and output
    /// always come from the shared diskBuffer.
    /// </summary>
    public DiskSerialiser mSerialiser;

    public const int WORLD_SETTINGS_VERSION = 1;
    /// <summary>
    /// Segments per archive along each axis; 1 &lt;&lt; ARCHIVE_DIM_SHIFT equals this value.
    /// </summary>
    public const int ARCHIVE_DIM = 16;
    public const int ARCHIVE_DIM_SHIFT = 4; // sqrt(ARCHIVE_DIM)
    public const int SEGMENT_SHIFT = 4; // sqrt(SEGMENT_DIM)
    /// <summary>
    /// Shifting a segment base coordinate right by 8 gives its archive index, so each archive
    /// covers 16 segments per axis. For example, baseX 0x5820 gives segment index 0x582 (shift 4)
    /// and archive index 0x58 (shift 8).
    /// </summary>
    public const int ARCHIVE_SHIFT_TOTAL = 8; // ARCHIVE_DIM_SHIFT + SEGMENT_SHIFT
    /// <summary>
    /// Starting size in bytes of diskBuffer. ResizeDiskBuffer can grow the array, but
    /// WriteCompressedSegment always resets the stream length to this constant.
    /// </summary>
    public const int BUFFER_SIZE = 983040; // 480*64*32

    public static string WORLDS_DIR = "Worlds";
    public static string DEBUG_WORLD_DIR = "World";
    public static string SEGMENT_DIR = "Segments";

    // VERSION 2 CHANGES
    // Each segment .dat file has a *.dat.crc file associated with it which contains a CRC of the dat file contents
    // The world.dat file contains CRCs of all .zip files and the *.crc files contained within them

    public static string WORLD_SETTINGS_FILE = "world.dat";
    public static string DEBUG_SETTINGS_FILE = "debugSettings.dat";

    /// <summary>
    /// Folder of the current world, ending in a directory separator; set by CreateDirectories.
    /// </summary>
    public string mWorldPath;
    /// <summary>
    /// Ends in a directory separator, so file names are appended to it directly.
    /// </summary>
    public string mSegmentPath; // format for save/load

    /// <summary>
    /// Progress text that ConvertToCrcFormat rewrites as it goes, kept static so it can be read
    /// without an archiver instance.
    /// </summary>
    public static string conversionString = string.Empty;

    /// <summary>
    /// memStream wraps a fixed array, so it cannot grow past the array's length, and the writer and
    /// reader share its single position. crcMemStream is given a 100-byte buffer of its own.
    /// </summary>
    public DiskArchiver()
    {
        mSerialiser = new DiskSerialiser();

        diskBuffer = new byte[BUFFER_SIZE];
        crcDiskBuffer = new byte[100];

        memStream = new MemoryStream(diskBuffer);
        crcMemStream = new MemoryStream(crcDiskBuffer);

        memWriter = new BinaryWriter(memStream);
        memReader = new BinaryReader(memStream);

        encounteredCustoms = new HashSet<ushort>();
    }

    /// <summary>
    /// Disposes every open zip in the nested X, Y, Z table, then drops the table. It does nothing
    /// if the table is already null.
    /// </summary>
    public void CleanUp()
    {
        if (archives == null)
        {
            return;
        }

        foreach (KeyValuePair<long, Dictionary<long, Dictionary<long, Ionic.Zip.ZipFile>>> pair in archives)
        {
            foreach (KeyValuePair<long, Dictionary<long, ZipFile>> i in pair.Value)
            {
                foreach (KeyValuePair<long, ZipFile> j in i.Value)
                {
                    j.Value.Dispose();
                }
                i.Value.Clear();
            }

            pair.Value.Clear();
        }

        archives.Clear();
        archives = null;
    }

    /// <summary>
    /// Deletes the whole save folder of the world, including all subfolders, if it exists.
    /// </summary>
    public void ClearDirectories(WorldData data)
    {
        string fullPath = DiskWorld.GetWorldsDir() + Path.DirectorySeparatorChar + data.mPath;
        if (Directory.Exists(fullPath))
        {
            Debug.Log("Disk thread: deleting save game @" + fullPath);
            Directory.Delete(fullPath, true);
        }
    }

    /// <summary>
    /// Only a world folder that does not exist yet gets InitNewWorld and a fresh settings file, so
    /// an existing world's settings are left as they are. The Segments subfolder is created on its
    /// own check, so a world missing only that folder still gets it.
    /// </summary>
    public void CreateDirectories(WorldData data)
    {
        string fullPath = DiskWorld.GetWorldsDir() + Path.DirectorySeparatorChar + data.mPath;
        if (!Directory.Exists(fullPath))
        {
            Directory.CreateDirectory(fullPath);
            Debug.Log("Disk thread: created path " + fullPath);

            data.InitNewWorld();
            DiskWorld.WriteWorldSettings(data, false);
        }
        mWorldPath = fullPath + Path.DirectorySeparatorChar;

        string fMissionPath = fullPath + Path.DirectorySeparatorChar + SEGMENT_DIR;
        if (!Directory.Exists(fMissionPath))
        {
            Directory.CreateDirectory(fMissionPath);
            Debug.Log("Disk thread: created path " + fMissionPath);
        }
        mSegmentPath = fMissionPath + Path.DirectorySeparatorChar;        
    }

    /// <summary>
    /// Divides each base coordinate by 16 and prints it in uppercase hex. A base of 0x5820 becomes
    /// 582. A negative coordinate prints as its 16-digit 64-bit two's complement, for example -1
    /// gives FFFFFFFFFFFFFFFF.
    /// </summary>
    public static string GetSegmentFileName(Segment segment)
    {
        // return a filename such as "s-582-4E6-1FF.dat"
        long sx = segment.baseX >> SEGMENT_SHIFT;
        long sy = segment.baseY >> SEGMENT_SHIFT;
        long sz = segment.baseZ >> SEGMENT_SHIFT;

        return string.Format("s-{0:X}-{1:X}-{2:X}.dat",sx,sy,sz);
    }

    /// <summary>
    /// Takes archive indices, not base coordinates, and prints them in uppercase hex with no
    /// padding.
    /// </summary>
    public static string GetSegmentSubDir(long x, long y, long z)
    {
        return string.Format("d-{0:X}-{1:X}-{2:X}", x, y, z);
    }

    /// <summary>
    /// Relies on mSegmentPath already ending in a separator.
    /// </summary>
    public string GetArchivePath(long x, long y, long z)
    {
        // return a filename such as "d-582-4e6-1ff.zip"
        string subfolder = GetSegmentSubDir(x, y, z) + ".zip";
        return mSegmentPath + subfolder;
    }

    /// <summary>
    /// Shared scratch buffer behind memStream. Every load, save, conversion and validation seeks to
    /// 0 and overwrites it, so calls on one instance must not overlap.
    /// </summary>
    private byte[] diskBuffer;

    /// <summary>
    /// Destination for a segment's stored CRC text during LoadSegment, kept apart so reading it
    /// does not overwrite the segment bytes.
    /// </summary>
    private byte[] crcDiskBuffer;
    private MemoryStream memStream;
    private MemoryStream crcMemStream;

    private BinaryWriter memWriter;
    private BinaryReader memReader;

    /// <summary>
    /// Serialises into memStream from offset 0, so memStream.Position afterwards is the byte count
    /// of the segment. That count bounds every later write and the CRC.
    /// </summary>
    public void SaveSegment(Segment segment)
    {
        if (segment.mbDestroyed)
        {
            return;
        }

        string fileName = GetSegmentFileName(segment);
        memStream.Seek(0, SeekOrigin.Begin);

        try
        {
            mSerialiser.SerialiseSegment(memWriter, segment, false);
        }
        catch (SegmentUnloadedException)
        {
            return;
        }

        // With no cache, the bytes go straight into the segment's zip entry and the archive object
        // is rebuilt. Every other mode writes a loose file into the archive's cache folder.
        if (PersistentSettings.cacheUsage == CacheUsageType.None)
        {
            ZipFile archive = segment.mArchive.mZip;
            WriteCompressedSegment(archive, fileName);
            segment.mArchive.Recreate();
        }
        else if (!DiskThread.mbDisableSaving)
        {
            // When mbDisableSaving is set, nothing is written, yet the segment still falls through
            // to clearing mbSaveRequested and counting a save.
            using (FileStream fs = segment.mArchive.GetCacheStream(fileName, true))
            {
                HUDManager.mnBytesSaved += memStream.Position;

                // Computed from the same buffer range that is written next, so the CRC matches the
                // bytes on disk.
                string crc = DiskUtils.CalculateCrc32(diskBuffer, 0, (int)memStream.Position);

                fs.Write(diskBuffer, 0, (int)memStream.Position);
                fs.Close();
                string tempSegmentPath = segment.mArchive.cachePathname + Path.DirectorySeparatorChar + fileName + "temp";
                string tempSegmentCrcPath = segment.mArchive.cachePathname + Path.DirectorySeparatorChar + fileName + "temp.crc";
                string liveSegmentPath = segment.mArchive.cachePathname + Path.DirectorySeparatorChar + fileName;
                string liveSegmentCrcPath = segment.mArchive.cachePathname + Path.DirectorySeparatorChar + fileName + ".crc";
                
                // The CRC is first written under a temp name. The old live files are then deleted
                // and the temp files moved in, data file before CRC file, each with up to 3
                // attempts.
                File.WriteAllText(tempSegmentCrcPath, crc);

                DiskUtils.DeleteFile(liveSegmentPath, 3);
                DiskUtils.MoveFile(tempSegmentPath, liveSegmentPath, 3);

                DiskUtils.DeleteFile(liveSegmentCrcPath, 3);
                DiskUtils.MoveFile(tempSegmentCrcPath, liveSegmentCrcPath, 3);
            }
        }

        // Reached after either branch, so the request is cleared even though the CRC-less zip path
        // stores no CRC file.
        segment.mbSaveRequested = false;
        segment.mnSaves++;
        HUDManager.mnSegmentsSaved++;
    }

    /// <summary>
    /// Returns false only when the CRC conversion fails or is cancelled. Versions 0 and 1 are
    /// upgraded step by step. A version above 2 matches neither branch, so only the messages are
    /// logged and true is returned.
    /// </summary>
    public bool CheckWorldVersion(WorldData data)
    {
        if (data.mnVersion != 2)
        {
            Debug.Log("World version " + data.mnVersion + ", current version: " + 2 + ", needs conversion!");
            ServerConsole.DoServerString("World version " + data.mnVersion + ", current version: " + 2 + ", needs conversion!");
            ServerConsole.DoServerString("This is a ONCE-OFF conversion!");

            // When DiskWorld.Convert returns false, the settings are written here. Either way the
            // version is then set to 1, so the CRC step below runs in the same call.
            if (data.mnVersion == 0)
            {
                if (!DiskWorld.Convert(data))
                {
                    DiskWorld.WriteWorldSettings(data, false);
                }

                data.mnVersion = 1;
            }
            if (data.mnVersion == 1)
            {
                WorldLoadState.NotifyConvertingWorld();

                GameManager.mbPaused = true;

                // The game stays paused for the whole conversion and is unpaused on both failure
                // and success.
                if (!ConvertToCrcFormat(data))
                {
                    GameManager.mbPaused = false;
                    WorldLoadState.NotifyWorldConversionFailed();
                    return false;
                }

                DiskWorld.WriteWorldSettings(data, false);
                GameManager.mbPaused = false;

                WorldLoadState.NotifyWorldConversionComplete();
            }
        }

        return true;
    }

    /// <summary>
    /// Custom cube types reported by the deserialiser for the segment being loaded; cleared at the
    /// start of each load.
    /// </summary>
    private HashSet<ushort> encounteredCustoms;

    /// <summary>
    /// Returns false when the archive has no data for the segment, when deserialising fails, or
    /// when the segment ends up with faces but marked empty. Any exception is logged with the file
    /// name and rethrown.
    /// </summary>
    public bool LoadSegment(Segment segment)
    {
        string fileName = GetSegmentFileName(segment);
        memStream.Seek(0, SeekOrigin.Begin);

        try
        {
            bool badCrc;
            // Fills memStream and diskBuffer with the segment bytes. It also reports through
            // badCrc whether the stored CRC did not match.
            if (!segment.mArchive.LoadSegmentIntoMemory(fileName, memStream, diskBuffer, crcMemStream, crcDiskBuffer, out badCrc))
            {
                return false;
            }

            encounteredCustoms.Clear();

            // Rewinds because filling the buffer left the position at the end of the data.
            memStream.Seek(0, SeekOrigin.Begin);
            if (!mSerialiser.DeserialiseSegment(memReader, segment, false, encounteredCustoms))
            {
                return false;
            }

            // These flags are set before the empty-segment check below, so they stay set even when
            // that check returns false.
            segment.SetIntialGenerationComplete();

            segment.mbLoadRequested = false;
            segment.mbWasLoaded = true;

            // Each custom cube type seen is offered only to player frustums that are WorldFrustrum
            // instances, and only when CheckNewDesignID returns true for that design.
            if (encounteredCustoms.Count > 0)
            {
                for (int i = 0; i < segment.maFrustrums.Count; i++)
                {
                    FrustrumBase frustrumBase = segment.maFrustrums[i];
                    if (!frustrumBase.mbIsPlayerFrustrum)
                    {
                        continue;
                    }

                    WorldFrustrum frustrum = frustrumBase as WorldFrustrum;

                    if (frustrum == null)
                    {
                        continue;
                    }

                    foreach (ushort customCube in encounteredCustoms)
                    {
                        int designId = CustomObjectManager.instance.GetDesignIDFromCube(customCube);

                        if (designId != -1 && frustrum.CheckNewDesignID(designId))
                        {
                            CustomObjectDesign design = CustomObjectManager.instance.GetDesign(designId);

                            if (design == null)
                            {
                                continue;
                            }

                            // A design not yet initialised is queued for loading. An initialised
                            // one is sent over the network, but only to frustums that are not the
                            // local player's.
                            if (!design.mbInited)
                            {
                                CustomObjectManager.instance.QueueLoadBuildableSlot(customCube);
                            }
                            else if (!frustrum.mbLocalPlayerFrustrum)
                            {
                                NetworkManager.instance.QueueCustomDesign(frustrum.mPlayer, design);
                            }
                        }
                    }
                }
            }

            // A segment that has faces and clean lighting but reports itself empty is treated as a
            // failed load. Otherwise, if it is in the local frustum, its graphics are rebuilt.
            if (segment.mbHasFaces && !segment.mbLightingDirty)
            {
                if (segment.mbIsEmpty)
                {
                    Debug.LogWarning("broken segment state");

                    return false;
                }
                else if (segment.mbInLocalFrustrum)
                {
                    segment.RequestRegenerateGraphics();
                }
            }

            // The data loaded even though its CRC did not match. A delayed save rewrites it, and
            // in the cache modes SaveSegment stores a fresh matching CRC.
            if (badCrc)
            {
                segment.RequestDelayedSave();
            }

            HUDManager.mnSegmentsLoaded++;
        }
        catch (Exception e)
        {
            Debug.LogError("Error loading segment " + fileName + " - " + e.Message);
            throw;
        }

        return true;
    }

    /// <summary>
    /// memStream is rebuilt, and memWriter and memReader are recreated over the new stream.
    /// </summary>
    public void ResizeDiskBuffer(int newSize)
    {
        // Array.Resize puts a copy in a new array, so the old stream is discarded and the new one
        // starts at position 0. crcDiskBuffer is not touched. A smaller newSize truncates the
        // buffer.
        Array.Resize(ref diskBuffer, newSize);
        memStream.Dispose();
        memStream = new MemoryStream(diskBuffer);
        memWriter = new BinaryWriter(memStream);
        memReader = new BinaryReader(memStream);
    }

    /// <summary>
    /// Disposes the given zip, then reopens the archive file for this segment and stores it back
    /// both through the ref and in the X, Y, Z table. It creates the X and Y levels of the table if
    /// they are missing. archives must be non-null here.
    /// </summary>
    public void RecreateArchiveDEBUG(ref ZipFile archive, Segment segment)
    {
        archive.Dispose();

        // Archive index is the base shifted right by 8, for example baseX 0x5820 gives 0x58.
        long archiveIndex_X = segment.baseX >> ARCHIVE_SHIFT_TOTAL;
        long archiveIndex_Y = segment.baseY >> ARCHIVE_SHIFT_TOTAL;
        long archiveIndex_Z = segment.baseZ >> ARCHIVE_SHIFT_TOTAL;

        Dictionary<long, Dictionary<long, ZipFile>> zsub;
        if (!archives.TryGetValue(archiveIndex_X, out zsub))
        {
            zsub = new Dictionary<long, Dictionary<long, ZipFile>>();
            archives.Add(archiveIndex_X, zsub);
        }

        Dictionary<long, ZipFile> zsubsub;
        if (!zsub.TryGetValue(archiveIndex_Y, out zsubsub))
        {
            zsubsub = new Dictionary<long, ZipFile>();
            zsub.Add(archiveIndex_Y, zsubsub);
        }

        string subfolder = GetSegmentSubDir(archiveIndex_X, archiveIndex_Y, archiveIndex_Z) + ".zip";
        string sFilePath = mSegmentPath + Path.DirectorySeparatorChar + subfolder;

        archive = new ZipFile(sFilePath);
        zsubsub[archiveIndex_Z] = archive;
    }

    /// <summary>
    /// A missing entry only logs a warning and leaves memStream as it was. Otherwise the buffer is
    /// grown first if the entry's uncompressed size exceeds it, and extraction starts at offset 0.
    /// </summary>
    private void ReadCompressedSegment(ZipFile archive, string file)
    {
        var entry = archive[file];

        if (entry == null)
        {
            Debug.LogWarning("Warning, could not find " + file + " in zip " + archive.Name);
            return;
        }

        if (entry.UncompressedSize > diskBuffer.LongLength)
        {
            ResizeDiskBuffer((int)entry.UncompressedSize);
        }

        memStream.Seek(0, SeekOrigin.Begin);

        // reave segment to memory stream
        entry.Extract(memStream);
    }

    /// <summary>
    /// Takes the segment length from memStream.Position left by the serialiser and trims the stream
    /// to it, so the zip stores only those bytes.
    /// </summary>
    private void WriteCompressedSegment(ZipFile archive, string file)
    {
        long pos = memStream.Position;

        memStream.Seek(0, SeekOrigin.Begin);
        memStream.SetLength(pos);

        // With CompressionMethod.None the entry is stored uncompressed, so the compression level
        // has no effect.
        archive.CompressionLevel = CompressionLevel.BestSpeed;
        archive.CompressionMethod = CompressionMethod.None;

        if (!archive.ContainsEntry(file))
        {
            archive.AddEntry(file, memStream);
        }
        else
        {
            archive.UpdateEntry(file, memStream);
        }

        // Save reads memStream while it still has the trimmed length, so the length is only
        // restored afterwards.
        archive.Save();

        // Restores the full length so the trimmed length does not carry over into the next load or
        // save that reuses memStream.
        memStream.SetLength(BUFFER_SIZE);
    }

    /// <summary>
    /// Reaches the active archiver through the world's disk thread and processor, so it is only
    /// valid once those exist and CreateDirectories has run.
    /// </summary>
    public static string GetCurrentSegmentPath()
    {
        return WorldScript.instance.mDiskThread.mDiskProcessor.mArchiver.mSegmentPath;
    }

    /// <summary>
    /// Parses the three hex fields of an archive name such as d-58-4E-1F.zip. A name that does not
    /// match, or a field too large for a long, sets all three outputs to -1, even if an earlier
    /// field had parsed. A field of FFFFFFFFFFFFFFFF also parses to -1.
    /// </summary>
    public static void GetCoordsFromName(string zipName, out long x, out long y, out long z)
    {
        Match match = Regex.Match(zipName, @"d-([A-Fa-f0-9]+)-([A-Fa-f0-9]+)-([A-Fa-f0-9]+).zip", RegexOptions.IgnoreCase);

        try
        {
            x = long.Parse(match.Groups[1].Value, NumberStyles.HexNumber);
            y = long.Parse(match.Groups[2].Value, NumberStyles.HexNumber);
            z = long.Parse(match.Groups[3].Value, NumberStyles.HexNumber);
        }
        catch (Exception)
        {
            Debug.LogWarning("Could not parse: " + zipName);
            x = y = z = -1;
        }
    }

    /// <summary>
    /// Reads ten booleans in the exact order WriteDebugSettings writes them. A missing or short
    /// file is caught, and any flags read before the failure keep their new values.
    /// </summary>
    public static void LoadDebugSettings()
    {
        try
        {
            string myFile = (Application.persistentDataPath + Path.DirectorySeparatorChar + DEBUG_SETTINGS_FILE);

            FileStream fs = File.OpenRead(myFile);
            BinaryReader br = new BinaryReader(fs);

            HUDManager.mbShowDebug = br.ReadBoolean();
            HUDManager.mbShowPlayer = br.ReadBoolean();
            HUDManager.mbShowSegment = br.ReadBoolean();
            HUDManager.mbShowInjections = br.ReadBoolean();
            HUDManager.mbShowNodeworker = br.ReadBoolean();
            HUDManager.mbShowEntities = br.ReadBoolean();
            HUDManager.mbShowGraphics = br.ReadBoolean();
            HUDManager.mbShowDisk = br.ReadBoolean();
            HUDManager.mbShowWorkshop = br.ReadBoolean();
            HUDManager.mbShowThreads = br.ReadBoolean();

            br.Close();
        }
        catch (System.Exception)
        {
            Debug.LogWarning("Failed to load debug settings, using (some) defaults");
        }
    }

    /// <summary>
    /// BinaryWriter stores each bool as one byte, so the file is always ten bytes. Exceptions are
    /// not caught here.
    /// </summary>
    public static void WriteDebugSettings()
    {
        string myFile = (Application.persistentDataPath + Path.DirectorySeparatorChar + DEBUG_SETTINGS_FILE);

        FileStream fs = File.OpenWrite(myFile);
        BinaryWriter w = new BinaryWriter(fs);

        w.Write(HUDManager.mbShowDebug);
        w.Write(HUDManager.mbShowPlayer);
        w.Write(HUDManager.mbShowSegment);
        w.Write(HUDManager.mbShowInjections);
        w.Write(HUDManager.mbShowNodeworker);
        w.Write(HUDManager.mbShowEntities);
        w.Write(HUDManager.mbShowGraphics);
        w.Write(HUDManager.mbShowDisk);
        w.Write(HUDManager.mbShowWorkshop);
        w.Write(HUDManager.mbShowThreads);

        w.Close();
    }

    /// <summary>
    /// Empty or null input prints the current mode and usage text. Otherwise the trimmed text is
    /// treated as a prefix of a CacheUsageType name.
    /// </summary>
    public static void ConsoleCache(string command)
    {
        if (string.IsNullOrEmpty(command))
        {
            Console.LogTargetFunction("Current cache mode: " + PersistentSettings.cacheUsage, ConsoleMessageType.Log);
            Console.LogTargetFunction("Usage: cache <cache option>", ConsoleMessageType.Log);
            Console.LogTargetFunction("Options: nocache compressduringplay compressonexit cacheonly", ConsoleMessageType.Log);

            return;
        }

        command = command.Trim();

        // Values are tried as integers from 0 up to InfinitePlay, and the first name that starts
        // with the text, ignoring case, wins. Input of only spaces trims to an empty string, which
        // every name starts with, so value 0 is chosen.
        for (int i = 0; i <= (int)CacheUsageType.InfinitePlay; i++)
        {
			string cacheName = ((CacheUsageType)i).ToString();
            if (cacheName.StartsWith(command, StringComparison.CurrentCultureIgnoreCase))
            {
                PersistentSettings.cacheUsage = (CacheUsageType)i;
                Console.LogTargetFunction("cache mode set to: " + cacheName, ConsoleMessageType.Log);
                return;
            }
        }

        Console.LogTargetFunction("Unknown cache mode: " + command, ConsoleMessageType.Error);
    }

    /// <summary>
    /// Runs in three passes: loose cache files, then .zipbak backups, then live .zip files. Each
    /// item that already has a .crc file is skipped, so a run stopped through DiskThread.mbQuit,
    /// which returns false, resumes where it stopped. Failures are moved or copied under
    /// Recovery/&lt;timestamp&gt;/Segments and logged. The folder appears only when something goes
    /// wrong.
    /// </summary>
    public bool ConvertToCrcFormat(WorldData data)
    {
        totalWork = 0;
        processedWork = 0;
        conversionString = "Beginning CRC conversion...";
        ServerConsole.DoServerString(conversionString);

        string fullPath = DiskWorld.GetWorldsDir() + Path.DirectorySeparatorChar + data.mPath;
        string recoveryPath = Path.Combine(fullPath, "Recovery" + Path.DirectorySeparatorChar + System.DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss"));
        string segmentsRecoveryPath = Path.Combine(recoveryPath, "Segments");

        HashSet<ushort> encounteredCustoms = new HashSet<ushort>();

        string sFilePath = mSegmentPath;

        var cacheDirs = Directory.GetDirectories(sFilePath, "*.zip.cache");

        conversionString = "Converting " + cacheDirs.Length + " directories...";
        ServerConsole.DoServerString(conversionString);

        int cur = 0;

        foreach (var cacheDir in cacheDirs)
        {
            var cachedSegments = Directory.GetFiles(cacheDir, "*.dat");
            // totalWork grows one cache folder at a time, so it counts all work only after the
            // loops finish.
            totalWork += cachedSegments.Length;
            cur++;
            foreach (var cachedSegment in cachedSegments)
            {
                processedWork++;

                if (DiskThread.mbQuit)
                {
                    return false;
                }

                conversionString = "Converting directory " + cur + " of " + cacheDirs.Length + " directories, on file " + processedWork;

                string cachedSegmentCrc = cachedSegment + ".crc";

                if (File.Exists(cachedSegmentCrc))
                {
                    continue;
                }

                string fileNameOnly = Path.GetFileNameWithoutExtension(cachedSegment);

                // Only names of 49 characters pass: "s-" plus three 15-digit hex fields joined by
                // dashes. GetSegmentFromFileNameForValidation expects exactly that layout.
                if (fileNameOnly.Length != 49)
                {
                    continue;
                }

                Segment segment = GetSegmentFromFileNameForValidation(fileNameOnly);

                try
                {
                    memStream.Seek(0, SeekOrigin.Begin);
                    System.Array.Clear(diskBuffer, 0, diskBuffer.Length);

                    int byteLength;

                    using (var fs = new FileStream(cachedSegment, FileMode.Open))
                    {
                        // A single Read of at most one buffer length. byteLength records what was
                        // read, so a segment that deserialises past that point is rejected below.
                        byteLength = fs.Read(diskBuffer, 0, diskBuffer.Length);
                    }

                    memStream.Seek(0, SeekOrigin.Begin);

					if (!mSerialiser.DeserialiseSegment(memReader, segment, false, encounteredCustoms))
                    {
                        throw new Exception("Deserialising segment failed.");
                    }
                    else if (memStream.Position > byteLength)
                    {
                        throw new Exception("Segment read beyond end of file");
                    }

                    // The CRC is computed from the file on disk rather than the buffer.
                    string crc = DiskUtils.CalculateCrc32(cachedSegment);
                    File.WriteAllText(cachedSegmentCrc, crc);
                }
                catch (Exception ex)
                {
                    // move it to recovery location

                    string cacheDirName = Path.GetFileName(cacheDir);
                    // A failing cache file is moved, not copied, into a Recovery folder named
                    // after its cache folder, so it is absent from the world afterwards.
                    string cacheDirDest = Path.Combine(segmentsRecoveryPath, cacheDirName);

                    if (!Directory.Exists(cacheDirDest))
                    {
                        Directory.CreateDirectory(cacheDirDest);
                    }

                    string cachedSegmentDest = Path.Combine(cacheDirDest, Path.GetFileName(cachedSegment));
                    DiskUtils.MoveFile(cachedSegment, cachedSegmentDest, 3);

                    WriteToRecoveryLog(recoveryPath, "Cache file deserialisation failed '" + ex.Message + "', file deleted: " + cacheDirName + "\\" + fileNameOnly + ".dat");
                }
            }
        }

        var allBackups = Directory.GetFiles(sFilePath, "*.zipbak");
        var allLiveZips = Directory.GetFiles(sFilePath, "*.zip");

        // Both lists are taken before any zip is processed.
        totalZips = allBackups.Length + allLiveZips.Length;
        processedZips = 0;
        totalWork += totalZips;

        cur = 0;

        ServerConsole.DoServerString("Processing " + totalZips + " zips");

        foreach (var zipFileName in allBackups)
        {
            processedZips++;
            processedWork++;
            cur++;

            if (DiskThread.mbQuit)
            {
                return false;
            }

            conversionString = "Processing " + cur + " of " + allBackups.Length + " backup zips.";

            string fileOnly = Path.GetFileName(zipFileName);
            string crcFile = zipFileName + ".crc";

            if (File.Exists(crcFile))
            {
                continue;
            }

            string zipTempFileName = zipFileName + ".temp";
            // Only the .temp copy is opened and rewritten, so the original stays intact until
            // ConvertZipFileToCrcFormat replaces it.
            DiskUtils.CopyFile(zipFileName, zipTempFileName, 3);

            ZipFile zipFile = null;

            try
            {
                zipFile = new ZipFile(zipTempFileName);
                ConvertZipFileToCrcFormat(zipFile, true, recoveryPath, segmentsRecoveryPath, zipFileName, zipTempFileName, null, null);
                zipFile.Dispose();
                zipFile = null;
            }
            catch (Exception ex)
            {
                if (!Directory.Exists(segmentsRecoveryPath))
                {
                    Directory.CreateDirectory(segmentsRecoveryPath);
                }

                string destZipFile = Path.Combine(segmentsRecoveryPath, Path.GetFileName(zipFileName));
				DiskUtils.MoveFile(zipFileName, destZipFile, 3);

                WriteToRecoveryLog(recoveryPath, "Reading backup zip failed '" + ex.Message + "', file moved to recovery folder: " + fileOnly);
            }

            // Backups fill the range 0–50 and live zips the range 50–100, both divided by the
            // combined total. For example, with 4 backups and 6 live zips, backups report 0, 5, 10
            // and 15, and live zips report 70 through 95. A skipped backup does not update the
            // value.
            WorldScript.instance.mDiskThread.mrWorldConversionPercentage = ((float)(processedZips - 1) / totalZips) * 50f;
            System.GC.Collect();
        }

        ServerConsole.DoServerString("Validating " + allLiveZips.Length + " zips");
        cur = 0;

        foreach (var zipFileName in allLiveZips)
        {
            cur++;
            processedZips++;
            processedWork++;

            if (DiskThread.mbQuit)
            {
                return false;
            }

            conversionString = "Processing " + cur + " of " + allLiveZips.Length + " zips.";

            WorldScript.instance.mDiskThread.mrWorldConversionPercentage = 50f + (((float)(processedZips - 1) / totalZips) * 50f);

            string fileOnly = Path.GetFileName(zipFileName);
            string crcFile = zipFileName + ".crc";

            if (File.Exists(crcFile))
            {
                continue;
            }

            // Holds entries of the matching backup, for example x.zip pairs with x.zipbak, keyed
            // case-insensitively. Any failure opening it is ignored, leaving backupZip null. A
            // duplicate entry name throws partway through and leaves the table partly filled.
            Dictionary<string, ZipEntry> backupEntries = new Dictionary<string, ZipEntry>(StringComparer.InvariantCultureIgnoreCase);

            ZipFile backupZip = null;

            string backupFileName = zipFileName + "bak";

            try
            {
                if (File.Exists(backupFileName))
                {
                    backupZip = new ZipFile(backupFileName);

                    foreach (var backupEntry in backupZip.Entries)
                    {
                        backupEntries.Add(backupEntry.FileName, backupEntry);
                    }
                }
            }
            catch
            {
            }

            string zipTempFileName = zipFileName + ".temp";
            DiskUtils.CopyFile(zipFileName, zipTempFileName, 3);

            ZipFile zipFile = null;
            try
            {
                zipFile = new ZipFile(zipTempFileName);
                ConvertZipFileToCrcFormat(zipFile, false, recoveryPath, segmentsRecoveryPath, zipFileName, zipTempFileName, backupZip, backupEntries);
                zipFile.Dispose();
                zipFile = null;
            }
            catch (Exception ex)
            {
                // move to recovery
                if (!Directory.Exists(segmentsRecoveryPath))
                {
                    Directory.CreateDirectory(segmentsRecoveryPath);
                }

                string destZipFile = Path.Combine(segmentsRecoveryPath, Path.GetFileName(zipFileName));
				DiskUtils.MoveFile(zipFileName, destZipFile, 3);

                // The backup zip is disposed before its file is copied over the live name, and its
                // CRC is copied along when one exists.
                if (backupZip != null)
                {
                    backupZip.Dispose();
                    backupZip = null;

                    DiskUtils.CopyFile(backupFileName, zipFileName, 3);

                    if (File.Exists(backupFileName + ".crc"))
                    {
                        DiskUtils.CopyFile(backupFileName + ".crc", zipFileName + ".crc", 3);
                    }

                    WriteToRecoveryLog(recoveryPath, "Reading zip failed '" + ex.Message + "', file moved to recovery folder and restored from backup: " + fileOnly);
                }
                else
                {
                    WriteToRecoveryLog(recoveryPath, "Reading zip failed '" + ex.Message + "', file moved to recovery folder: " + fileOnly);
                }
            }

            if (backupZip != null)
            {
                backupEntries.Clear();
                backupZip.Dispose();
                backupZip = null;
            }

            System.GC.Collect();
        }

        conversionString = "Conversion complete!";
        ServerConsole.DoServerString("Conversion complete!");
        return true;
    }

    /// <summary>
    /// Creates the folder on demand and appends one line per message to recovery.log.
    /// </summary>
    public void WriteToRecoveryLog(string recoveryPath, string message)
    {
        if (!Directory.Exists(recoveryPath))
        {
            Directory.CreateDirectory(recoveryPath);
        }

        string logFile = Path.Combine(recoveryPath, "recovery.log");

        File.AppendAllText(logFile, message + System.Environment.NewLine);
    }

    /// <summary>
    /// Validates each .dat entry of the zip, which is opened from the temp copy, and records its
    /// CRC. Bad entries are replaced from the backup or removed, and backup entries left unmatched
    /// are added. The method then writes a .crc entry per recorded CRC and saves. Finally it swaps
    /// the temp file in for zipFileName and writes the whole zip's CRC beside it.
    /// </summary>
    public void ConvertZipFileToCrcFormat(ZipFile zipFile, bool isBackupFile, string recoveryPath, string segmentsRecoveryPath, string zipFileName, string zipTempFileName, ZipFile backupZip, Dictionary<string, ZipEntry> backupEntries)
    {
        string fileOnly = Path.GetFileName(zipFileName);

        string crcFile = zipFileName + ".crc";

        List<string> badSegmentFiles = new List<string>();

        Dictionary<string, string> zipCrcList = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);

        bool copiedCorruptZipToRecovery = false;

        foreach (var entry in zipFile)
        {
            if (!entry.FileName.EndsWith(".dat", StringComparison.InvariantCultureIgnoreCase))
            {
                continue;
            }

            string fileNameOnly = Path.GetFileNameWithoutExtension(entry.FileName);

            try
            {
                System.Array.Clear(diskBuffer, 0, diskBuffer.Length);

                memStream.Seek(0, SeekOrigin.Begin);

                entry.Extract(memStream);

                // The extracted length, later used to bound the CRC and to detect a deserialiser
                // that read past the data.
                long byteLength = memStream.Position;

                Segment segment = GetSegmentFromFileNameForValidation(fileNameOnly);

                memStream.Seek(0, SeekOrigin.Begin);

                if (!mSerialiser.DeserialiseSegment(memReader, segment, false, encounteredCustoms))
                {
                    throw new Exception("Deserialise returned false");
                }
                else if (memStream.Position > byteLength)
                {
                    throw new Exception("Read beyond end of file");
                }

                string crc = DiskUtils.CalculateCrc32(diskBuffer, 0, (int)byteLength);

                zipCrcList.Add(entry.FileName, crc);

                // A good live entry is removed from backupEntries, so whatever remains afterwards
                // is the set of backup entries the live zip lacks in readable form.
                if (!isBackupFile && backupEntries != null && backupEntries.ContainsKey(entry.FileName))
                {
                    backupEntries.Remove(entry.FileName);
                }
            }
            catch (Exception ex)
            {
                // move it to recovery location
                badSegmentFiles.Add(entry.FileName);

                // The original zip is copied to recovery only once, on the first bad entry. Later
                // bad entries are only logged.
                if (!copiedCorruptZipToRecovery)
                {
                    if (!Directory.Exists(segmentsRecoveryPath))
                    {
                        Directory.CreateDirectory(segmentsRecoveryPath);
                    }

                    string zipFileDest = Path.Combine(segmentsRecoveryPath, Path.GetFileName(zipFileName));
                    DiskUtils.CopyFile(zipFileName, zipFileDest, 3);
                    copiedCorruptZipToRecovery = true;

                    WriteToRecoveryLog(recoveryPath, "Deserialising segment failed '" + ex.Message + "', file removed from zip and zip copied to recovery folder: " + fileOnly + "\\" + entry.FileName);
                }
                else
                {
                    WriteToRecoveryLog(recoveryPath, "Deserialising segment failed '" + ex.Message + "', file removed from zip and zip already copied to recovery folder: " + fileOnly + "\\" + entry.FileName);
                }
            }
        }

        foreach (var badSegmentFile in badSegmentFiles)
        {
            var badSegmentZipEntry = zipFile[badSegmentFile];

            if (badSegmentZipEntry != null)
            {
                // When the backup holds the same name, its bytes replace the bad entry without
                // being deserialised. The name is removed from backupEntries so the pass below
                // does not add it again. With no backup copy, the entry is deleted.
                ZipEntry backupZipEntry;

                // see if the backup zip used to exist
                if (!isBackupFile && backupZip != null && backupEntries.TryGetValue(badSegmentFile, out backupZipEntry))
                {
                    // we can recover the segment

                    // extract it to memory for crc
                    System.Array.Clear(diskBuffer, 0, diskBuffer.Length);

                    memStream.Seek(0, SeekOrigin.Begin);

                    backupZipEntry.Extract(memStream);
                    long byteLength = memStream.Position;

                    // add it to the live zip
                    memStream.Seek(0, SeekOrigin.Begin);
                    byte[] newSegData = new byte[byteLength];
                    System.Array.Copy(diskBuffer, newSegData, byteLength);
                    zipFile.UpdateEntry(badSegmentFile, newSegData);

                    // add the crc new the new list of crcs
                    string crc = DiskUtils.CalculateCrc32(diskBuffer, 0, (int)byteLength);
                    zipCrcList.Add(badSegmentZipEntry.FileName, crc);

                    backupEntries.Remove(badSegmentFile);

                    WriteToRecoveryLog(recoveryPath, "Segment was recovered from a backup file and added to the zip after being removed due to deserialisation failure: " + fileOnly + "\\" + backupZipEntry.FileName);
                }
                else
                {
                    zipFile.RemoveEntry(badSegmentZipEntry);
                }
            }
        }

        // Every entry still in backupEntries is added to the live zip, not only .dat files, and
        // its CRC is recorded under its own name.
        if (!isBackupFile)
        {
            // Do the backup entries for missing entries

            foreach (var backupEntry in backupEntries)
            {
                var backupZipEntry = backupEntry.Value;

                // extract it to memory for crc
                System.Array.Clear(diskBuffer, 0, diskBuffer.Length);

                memStream.Seek(0, SeekOrigin.Begin);

                backupZipEntry.Extract(memStream);
                long byteLength = memStream.Position;

                // add it to the live zip
                memStream.Seek(0, SeekOrigin.Begin);
                byte[] newSegData = new byte[byteLength];
                System.Array.Copy(diskBuffer, newSegData, byteLength);
                zipFile.AddEntry(backupEntry.Key, newSegData);

                // add the crc new the new list of crcs
                string crc = DiskUtils.CalculateCrc32(diskBuffer, 0, (int)byteLength);
                zipCrcList.Add(backupZipEntry.FileName, crc);

                WriteToRecoveryLog(recoveryPath, "Segment found in backup file but was missing from live zip, added to live zip: " + fileOnly + "\\" + backupZipEntry.FileName);
            }
        }

        // all entries have been scanned, write a new list of CRCs of segment .dat files
        // to the zip

        foreach (var pair in zipCrcList)
        {
            // Each CRC is stored as UTF-8 text in an entry named after its data entry plus ".crc".
            // It is added if absent and updated otherwise.
            string crcName = pair.Key + ".crc";
            var crcZipEntry = zipFile[crcName];

            byte[] crcBytes = System.Text.Encoding.UTF8.GetBytes(pair.Value);

            if (crcZipEntry == null)
            {
                zipFile.AddEntry(crcName, crcBytes);
            }
            else
            {
                zipFile.UpdateEntry(crcName, crcBytes);
            }
        }

        zipFile.Save();

        // re-generate crc of this file
        string newZipCrc = DiskUtils.CalculateCrc32(zipTempFileName);

        // Save wrote the temp file. The original is deleted, the zip's CRC written, and then the
        // temp file moved into the original name.
        DiskUtils.DeleteFile(zipFileName, 3);
        File.WriteAllText(crcFile, newZipCrc);
        DiskUtils.MoveFile(zipTempFileName, zipFileName, 3);

        if (isBackupFile)
        {
            try
            {
                // if we processed a zipbak file, and the zip no longer exists for whatever reason, then copy the zipbak file
                // and its CRC to restore it
                string liveZipFileName = zipFileName.Substring(0, zipFileName.Length - 3); // remove bak from the end

                // Dropping the last three characters turns x.zipbak into x.zip. If no live zip
                // exists, the backup and its CRC are copied to that name, and the byte copy keeps
                // the CRC valid.
                if (!File.Exists(liveZipFileName))
                {
                    DiskUtils.CopyFile(zipFileName, liveZipFileName, 3);

                    string liveZipCrc = liveZipFileName + ".crc";

                    if (File.Exists(liveZipCrc))
                    {
                        DiskUtils.DeleteFile(liveZipCrc, 3);
                    }

                    DiskUtils.CopyFile(crcFile, liveZipCrc, 3);
                }
            }
            catch (Exception ex)
            {
                WriteToRecoveryLog(recoveryPath, "Unexpected error '" + ex.Message + "' while checking existance of live zip while processing backup: " + fileOnly);
            }
        }
    }

    /// <summary>
    /// Loads every well-named cache file and ignores the results and exceptions. It then checks
    /// every zip entry. When any entry is bad, a copy without those entries is saved as
    /// &lt;zip&gt;.new, and the original zip is left unchanged.
    /// </summary>
    public void ValidateWorld()
    {
        string sFilePath = mSegmentPath;

        var cacheDirs = Directory.GetDirectories(sFilePath, "*.zip.cache");

        foreach (var cacheDir in cacheDirs)
        {
            var cachedSegments = Directory.GetFiles(cacheDir, "*.dat");

            foreach (var cachedSegment in cachedSegments)
            {
                string fileNameOnly = Path.GetFileNameWithoutExtension(cachedSegment);

                if (fileNameOnly.Length != 49)
                {
                    continue;
                }

                Segment segment = GetSegmentFromFileNameForValidation(fileNameOnly);

                try
                {
                    LoadSegment(segment);
                }
                catch
                {
                }
            }
        }

        // GetFiles with a three-letter extension pattern can also return longer extensions such as
        // .zipbak, so the exact extension is checked.
        var allZips = Directory.GetFiles(sFilePath, "*.zip");

        foreach (var zipFileName in allZips)
        {
            string extension = Path.GetExtension(zipFileName);

            if (!extension.Equals(".zip", StringComparison.InvariantCultureIgnoreCase))
            {
                continue;
            }

            Dictionary<string, string> zipCrcList = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);

            try
            {
                var zipFile = new ZipFile(zipFileName);

                List<ZipEntry> toRemove = new List<ZipEntry>();

                foreach (var entry in zipFile)
                {
                    // Add throws on a name already seen, compared case-insensitively. The outer
                    // catch then abandons this zip without writing a .new file.
                    zipCrcList.Add(entry.FileName, entry.FileName);

                    try
                    {
                        string fileNameOnly = Path.GetFileNameWithoutExtension(entry.FileName);

                        System.Array.Clear(diskBuffer, 0, diskBuffer.Length);

                        memStream.Seek(0, SeekOrigin.Begin);

                        entry.Extract(memStream);

                        long byteLength = memStream.Position;

                        // Every entry is checked this way, whatever its extension. An empty or
                        // undeserialisable entry is marked for removal.
                        if (byteLength == 0)
                        {
                            throw new Exception("Zero length segment!");
                        }

                        memStream.Seek(0, SeekOrigin.Begin);

                        Segment segment = GetSegmentFromFileNameForValidation(fileNameOnly);

                        HashSet<ushort> encounteredCustoms = new HashSet<ushort>();

                        if (!mSerialiser.DeserialiseSegment(memReader, segment, false, encounteredCustoms))
                        {
                            throw new Exception("Broken segment");
                        }
                    }
                    catch (Exception)
                    {
                        toRemove.Add(entry);
                    }
                }

                if (toRemove.Count > 0)
                {
                    zipFile.RemoveEntries(toRemove);
                    zipFile.Save(zipFileName + ".new");
                }
            }
            catch (Exception)
            {
            }
        }
    }

    /// <summary>
    /// Builds a throwaway segment flagged validation-only from a 49-character name. Fields start at
    /// offsets 2, 18 and 34 and are 15 hex digits each. For example, a field of 000000000000582
    /// gives 0x582, shifted left by 4 to a base of 0x5820. A field that fails to parse leaves 0.
    /// </summary>
    private Segment GetSegmentFromFileNameForValidation(string fileNameOnly)
    {
        // Substring throws for names shorter than 49 characters, which is why both callers check
        // the length first.
        var x = fileNameOnly.Substring(2, 15);
        var y = fileNameOnly.Substring(18, 15);
        var z = fileNameOnly.Substring(34, 15);

        long nx;
        long.TryParse(x, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out nx);

        long ny;
        long.TryParse(y, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out ny);

        long nz;
        long.TryParse(z, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out nz);

        // Shifting left by 4 reverses the shift right by SEGMENT_SHIFT in GetSegmentFileName.
        long baseX = nx << 4;
        long baseY = ny << 4;
        long baseZ = nz << 4;

        return new Segment(baseX, baseY, baseZ) { mbValidateOnly = true };
    }

    /// <summary>
    /// Open zips indexed by archive X, then Y, then Z. Entries are added by RecreateArchiveDEBUG
    /// and disposed by CleanUp.
    /// </summary>
    private Dictionary<long, Dictionary<long, Dictionary<long, Ionic.Zip.ZipFile>>> archives; // segment archive
    /// <summary>
    /// Progress counters for ConvertToCrcFormat, shared by all instances because they are static.
    /// </summary>
    private static int totalZips;
    private static int processedZips;
    public static int totalWork;
    public static int processedWork;
}
