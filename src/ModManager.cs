/*
 * Loads mods for a world and connects them to the game. Update polls the world-load state and
 * moves through a fixed order of steps. First it registers the world's mod mappings and mod
 * settings XML files with the disk thread and waits for each file to load. Next it resolves every
 * activated mod id and version to a configuration folder under the Mods directory. Finally it
 * loads plugin assemblies, an optional terrain texture pair and each plugin's handler
 * registrations. The static ModMappings and ModSettings are shared by the load steps, the file
 * read/write callbacks and the id allocators, and the allocators throw once play has started.
 * Entity creation later routes through the handlers registered here, falling back to a placeholder
 * entity that can carry unknown mod data.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Reflection;
using System.Xml.Serialization;
using UnityEngine;

/// <summary>
/// Awake publishes this component as the static instance, and plugin mod components are added to
/// this same GameObject.
/// </summary>
public class ModManager : MonoBehaviour {
	public static ModManager instance;
	private string[] modFolders;
	/// <summary>
	/// An assembly is added before its types are scanned, so it stays in this list even when the
	/// scan throws.
	/// </summary>
	private List<Assembly> loadedAssemblies = new List<Assembly>();
	/// <summary>
	/// Mod components created from plugin types. RegisterModHandlers, PerformItemAction and
	/// SendLowFrequencyUpdate iterate them in load order.
	/// </summary>
	public List<FortressCraftMod> loadedMods = new List<FortressCraftMod>();
    /// <summary>
    /// Mod list a server requires. When null, LoadClientMods loads only the client's own activated
    /// mods.
    /// </summary>
    public static ModServerSettings mServerModSettings;

	/// <summary>
	/// Filled on the first GetModPath call and reused after that.
	/// </summary>
	private static string cachedModPath = null;

    /// <summary>
    /// Shared by the mappings file callbacks, the Add* allocators and TryGetCubeValue. It is
    /// replaced wholesale when the mappings file is read or found missing.
    /// </summary>
    public static ModMappings mModMappings = new ModMappings();
    /// <summary>
    /// Reset to 10000 and eCubeTypes.ModMin once the mappings file is ready. The Add* methods
    /// allocate from the counters held in mModMappings.
    /// </summary>
    public int mnNextFreeItemId;
    public ushort mnNextFreeCubeType;

    /// <summary>
    /// Created in the BeginLoadingModdingFiles step. Their LoadStatus drives the later steps, and
    /// MarkDirty queues a save.
    /// </summary>
    private IFCFileHandler mModMappingsFile;
    private IFCFileHandler mModSettingsFile;

	public class CubeModData {
		private FortressCraftMod EntityHandler;
	}

	public class CubeValueModData {
		private FortressCraftMod EntityHandler;
	}

    /// <summary>
    /// Settings come from the world file or the new-world preferences. Configurations are rebuilt
    /// from them, one entry per distinct mod id.
    /// </summary>
    public static ModSettings mModSettings = new ModSettings();
    public static ModConfigurations mModConfigurations = new ModConfigurations();

    public static string MOD_SETTINGS_CONFIG_FILE = "modsettings.xml";
    public static string MOD_MAPPINGS_CONFIG_FILE = "modmappings.xml";

    /// <summary>
    /// Indexed by the integer value of eSegmentEntity. A slot holds the mod that creates that
    /// standard entity type, or null. It is allocated in RegisterModHandlers, so
    /// CreateSegmentEntity needs that step to have run.
    /// </summary>
    private FortressCraftMod[] mOverrideSegmentEntityHandlers;

	void Awake() {
		instance = this;
	}

    /// <summary>
    /// Scans the top level of each configured mod folder for plugin_*.dll, loads each assembly and
    /// adds one component per FortressCraftMod subclass to this GameObject. A failure inside one
    /// plugin is logged and the remaining plugins still load, but components already added from
    /// that plugin stay.
    /// </summary>
    private void LoadPlugins()
    {
        Type customMod = typeof(FortressCraftMod);
        foreach (ModConfiguration mod in mModConfigurations.Mods )
        {
            // Load plugins.
            string[] files = Directory.GetFiles(mod.Path, "plugin_*.dll", SearchOption.TopDirectoryOnly);
            foreach (string plugin in files)
            {
                try
                {
                    Assembly nextPlugin = Assembly.LoadFrom(plugin);
                    loadedAssemblies.Add(nextPlugin);

                    Type[] modtypes = nextPlugin.GetTypes();
                    foreach (Type modtype in modtypes)
                    {
                        // IsSubclassOf excludes FortressCraftMod itself, so only derived mod types
                        // become components.
                        if (modtype.IsSubclassOf(customMod))
                        {
                            FortressCraftMod loadedMod = gameObject.AddComponent(modtype) as FortressCraftMod;
                            if (loadedMod != null)
                            {
                                loadedMods.Add(loadedMod);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    Debug.LogError("Error loading plugin '" + plugin + "'. " + e.Message);
                }
            }
        }
    }

    /// <summary>
    /// Applies the first mod Textures folder holding both terrain-diffuse.png and
    /// terrain-normal.png to the shared terrain material, then stops. Empty folders are skipped. A
    /// folder with one file, or without both named files, only logs the usage text, and the search
    /// moves on to the next mod. The closing log line runs whenever no folder reached the return.
    /// </summary>
    private void LoadTextures()
    {
        Type customMod = typeof(FortressCraftMod);
        foreach (ModConfiguration mod in mModConfigurations.Mods)
        {
            string texturePath = Path.Combine(mod.Path, "Textures");
            if (Directory.Exists(texturePath))
            {
                DirectoryInfo artFiles = new DirectoryInfo(texturePath);
                if (artFiles.GetFiles().Length == 0)
                    continue; // next mod...
                if (artFiles.GetFiles().Length < 2)
                    DisplayTextureModUsage();
                else
                {
                    string diffusePath = texturePath + Path.DirectorySeparatorChar + @"terrain-diffuse.png";
                    string normalPath = texturePath + Path.DirectorySeparatorChar + @"terrain-normal.png";
                    if (!File.Exists(diffusePath) || !File.Exists(normalPath))
                        DisplayTextureModUsage();
                    else
                    {
                        Texture2D dif = LoadPNG(diffusePath);
                        Texture2D norm = LoadPNG(normalPath);
                        if (dif != null && norm != null)
                        {
                            SegmentMeshCreator.instance.segmentMaterial.mainTexture = dif;
                            SegmentMeshCreator.instance.segmentMaterial.SetTexture("_BumpMap", norm);
                            Debug.LogWarning("Assigning Diffuse and Normal maps to Terrain!");
                        }
                        // Returns even if either PNG failed to load, so textures from later mods
                        // are not tried.
                        return; // only a single set of mod textures is supported
                    }
                }
            }
        }
        Debug.Log("No texture files found!");
    }

    /// <summary>
    /// Logs the expected texture layout. Called for every Textures folder that fails the checks in
    /// LoadTextures.
    /// </summary>
    private void DisplayTextureModUsage()
    {
        Debug.Log("Hi! It looks like you're trying to mod the textures!");
        Debug.Log("Right now, FC only supports a single set of mod textures");
        Debug.Log("You'll need exactly 2 files in this folder");
        Debug.Log("These should be called terrain-diffuse.png and terrain-normal.png");
        Debug.Log("You'll need exactly 2 files in this folder, and they should be 2048x4096 pixels in size.");
        Debug.Log("If I get enough call for it, I'll add in support for multiple sub folders and things!");
    }

	/// <summary>
	/// Set at the end of the first Update. Until then SendLowFrequencyUpdate forwards nothing.
	/// </summary>
	private bool mbInitialised;

	/// <summary>
	/// Runs every frame and acts only while WorldLoadState is in one of the mod-loading states. A
	/// polling step does nothing until its file's LoadStatus is final, so it repeats on later
	/// frames. The order matters: mappings come before settings, and settings come before plugins,
	/// because plugins are found through mModConfigurations.
	/// </summary>
	void Update()
	{
        if (WorldLoadState.State == WorldLoadStateEnum.BeginLoadingModdingFiles)
        {
            // Both files sit in the current world's folder under the worlds directory. The disk
            // thread calls back into the Read/Write methods registered here.
            string modMappingsFilePath = DiskWorld.GetWorldsDir() + Path.DirectorySeparatorChar + WorldScript.instance.mWorldData.mPath + Path.DirectorySeparatorChar + MOD_MAPPINGS_CONFIG_FILE;
            mModMappingsFile = WorldScript.instance.mDiskThread.RegisterManagedFile(WriteModMappingsFile, ReadModMappingsFile, modMappingsFilePath);
            mModMappingsFile.RequestLoad();

            string modSettingsFilePath = DiskWorld.GetWorldsDir() + Path.DirectorySeparatorChar + WorldScript.instance.mWorldData.mPath + Path.DirectorySeparatorChar + MOD_SETTINGS_CONFIG_FILE;
            mModSettingsFile =  WorldScript.instance.mDiskThread.RegisterManagedFile(WriteModSettingsFile, ReadModSettingsFile, modSettingsFilePath);
            mModSettingsFile.RequestLoad();

            WorldLoadState.NotifyLoadingModdingFiles();
        }

        if (WorldLoadState.State == WorldLoadStateEnum.LoadingModMappingsFile)
        {
            // A missing file means the world has no mod mappings yet, so it starts from empty
            // mappings with both counters at their minimums.
            if (mModMappingsFile.LoadStatus == FCFileLoadStatus.DoesNotExist)
            {
                mModMappings = new ModMappings();
                // On empty lists Distribute only sets NextFreeCubeType to eCubeTypes.ModMin and
                // NextFreeItemId to 10000.
                mModMappings.Distribute();

                mnNextFreeItemId = 10000;
                mnNextFreeCubeType = eCubeTypes.ModMin;

                mModMappingsFile.MarkReady();
                WorldLoadState.NotifyLoadedModMappingsFile();
            }

            if (mModMappingsFile.LoadStatus == FCFileLoadStatus.FailedToLoad)
            {
                WorldLoadState.NotifyFatalError();
                return;
            }

            if (mModMappingsFile.LoadStatus == FCFileLoadStatus.Loaded)
            {
                // ReadModMappingsFile only deserializes. The lookup dictionaries and next-free
                // counters are XmlIgnore, so Distribute rebuilds them here, and it throws on a
                // duplicate key.
                mModMappings.Distribute();

                mnNextFreeItemId = 10000;
                mnNextFreeCubeType = eCubeTypes.ModMin;

                mModMappingsFile.MarkReady();
                WorldLoadState.NotifyLoadedModMappingsFile();
            }
        }

        if (WorldLoadState.State == WorldLoadStateEnum.LoadingModSettingsFile)
        {
            // In a new world the activated mods come from the new-world preference list, or from
            // an empty list when that is null.
            if (mModSettingsFile.LoadStatus == FCFileLoadStatus.DoesNotExist)
            {
                // Load the activated mods from the preferences.
                mModSettings = PersistentSettings.NewWorldModSettings;
                if (mModSettings == null)
                {
                    mModSettings = new ModSettings();
                }
                
                mModConfigurations = new ModConfigurations();

                foreach (ActivatedMod activatedMod in mModSettings.Mods)
                {
                    // Versions are taken as stored, with no latest-version upgrade. A mod that
                    // fails to resolve is skipped.
                    LoadModConfiguration(activatedMod.Id, activatedMod.Version, false);
                }

                mModSettingsFile.MarkReady();

                // It was a new world. We had to create mod settings data. We should save it with the new world.
                mModSettingsFile.MarkDirty(5);

                WorldLoadState.NotifyLoadedModSettingsFile();
            }

            if (mModSettingsFile.LoadStatus == FCFileLoadStatus.FailedToLoad)
            {
                WorldLoadState.NotifyFatalError();
                return;
            }

            if (mModSettingsFile.LoadStatus == FCFileLoadStatus.Loaded)
            {
                mModConfigurations = new ModConfigurations();

                bool dirty = false;
                foreach (ActivatedMod activatedMod in mModSettings.Mods)
                {
                    // Unlocked mods move to the newest numeric version folder on disk, and Locked
                    // mods keep their saved version. Example: saved version 2 with folders 1, 2
                    // and 3 becomes 3 and sets dirty. A missing mod folder gives 0, which leaves 2
                    // unchanged.
                    if (!activatedMod.Locked)
                    {
                        int latestVersion = ModManager.GetLatestVersionForMod(activatedMod.Id);
                        if (latestVersion > activatedMod.Version)
                        {
                            activatedMod.Version = latestVersion;

                            dirty = true;
                        }
                    }

                    LoadModConfiguration(activatedMod.Id, activatedMod.Version, false);
                }

                mModSettingsFile.MarkReady();

                // The settings file is resaved only when some version actually changed.
                if (dirty)
                {
                    mModSettingsFile.MarkDirty(5);
                }

                WorldLoadState.NotifyLoadedModSettingsFile();
            }
        }

        if (WorldLoadState.State == WorldLoadStateEnum.RegisteringModHandlers)
        {
            // Plugins and textures are read from the folders resolved in the settings step, so
            // this step has to follow it.
            LoadPlugins();
            LoadTextures();

            // Now we have the mod mappings and the mods being managed, we can allow the mods to register any fixed cube and item IDs.
            RegisterModHandlers();
            
            WorldLoadState.NotifyRegisteredModHandlers();
        }


        // Reached on every frame, whatever the state.
        if (mbInitialised)
        {
            return;
        }        
        mbInitialised = true;
    }

    /// <summary>
    /// Returns the highest integer-named subfolder of Mods/&lt;modId&gt;. It returns 0 when the id
    /// escapes the Mods folder or the folder is missing, and -1 when no subfolder name parses as an
    /// integer. Callers only adopt a result larger than the current version, so both cases leave
    /// that version unchanged. Example: subfolders 1, 3 and test give 3.
    /// </summary>
    public static int GetLatestVersionForMod(string modId)
    {
        string modPath = GetModPath();
        string modIdPath = Path.Combine(modPath, modId);

        if (!IsWithinModPath(modPath, modIdPath))
        {
            return 0;
        }

        if (!Directory.Exists(modIdPath))
        {
            return 0;
        }

        string[] directories = Directory.GetDirectories(modIdPath);
        int latestVersion = -1;
        foreach (string dir in directories)
        {
            string version = Path.GetFileName(dir);
            int intVersion;
            if (Int32.TryParse(version, out intVersion))
            {
                if (intVersion > latestVersion)
                {
                    latestVersion = intVersion;
                }
            }
        }
        return latestVersion;
    }
	
	/// <summary>
	/// Computes the Mods folder once. It uses the persistent data path by default, or
	/// LocalApplicationData/company/product/Mods in the Windows player and editor. The folder is
	/// created on that first call if it is missing.
	/// </summary>
	public static string GetModPath() {
		// Default if we don't know where to look.
		if (cachedModPath == null) {
			cachedModPath = PersistentSettings.mPersistentDataPath + Path.DirectorySeparatorChar + "Mods";

            if (Application.platform == RuntimePlatform.WindowsEditor || Application.platform == RuntimePlatform.WindowsPlayer)
            {
                cachedModPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData);
                cachedModPath += Path.DirectorySeparatorChar + PersistentSettings.companyName + Path.DirectorySeparatorChar + PersistentSettings.productName + Path.DirectorySeparatorChar + "Mods";
            }

			if (!Directory.Exists (cachedModPath)) {
				Directory.CreateDirectory(cachedModPath);
			}
		}
	
		return cachedModPath;
	}

    /// <summary>
    /// Resolves Mods/&lt;modId&gt;/&lt;version&gt;/mod.config into a ModConfiguration and adds it
    /// to mModConfigurations. Returns false without loading when the id is already present, so the
    /// first load of an id wins. Also returns false when the path leaves the Mods folder, the
    /// folder or config is missing, or localClientModsOnly rejects the mod. Only the folder-escape
    /// and missing-file cases are logged.
    /// </summary>
    public static bool LoadModConfiguration(string modId, int version, bool localClientModsOnly)
    {
        if (mModConfigurations.ModsById.ContainsKey(modId))
        {
            return false;
        }

        string modPath = GetModPath();
        // Example: id abc with version 3 gives Mods/abc/3, joined with the platform separator.
        string modIdVersionPath = Path.Combine(modPath, modId + Path.DirectorySeparatorChar + version);

        // An id such as ../other would resolve outside Mods. IsWithinModPath rejects it before the
        // folder is read.
        if (!IsWithinModPath(modPath, modIdVersionPath))
        {
            Debug.LogError("Error, mod path for mod [" + modId + "] is outside the Mods folder");
            return false;
        }
        
        if (Directory.Exists(modIdVersionPath))
        {
            string configFilePath = Path.Combine(modIdVersionPath, "mod.config");
            if (File.Exists(configFilePath))
            {
                string configXml = File.ReadAllText(configFilePath);

                ModConfiguration loadedConfig = (ModConfiguration)XMLParser.DeserializeObject(configXml, typeof(ModConfiguration));
                // Id, Version and Path always come from the arguments and the folder, overriding
                // the config file. Path is XmlIgnore, so deserialization never sets it.
                loadedConfig.Id = modId;
                loadedConfig.Version = version;
                loadedConfig.Path = modIdVersionPath;

                // With localClientModsOnly, only mods marked local and not server-only are kept.
                // Rejected mods are not added.
                if (localClientModsOnly)
                {
                    if (!loadedConfig.IsLocalMod || loadedConfig.IsServerOnlyMod)
                    {
                        return false;
                    }
                }

                mModConfigurations.Mods.Add(loadedConfig);
                mModConfigurations.ModsById.Add(modId, loadedConfig);

                Debug.LogWarning("*** Adding Mod [" + modId + "] ***");

                return true;
            }
            else
            {
                Debug.LogError("Error, missing mod.config in appropriate version folder for mod [" + modId + "]");
            }
        }
        else
        {
            Debug.LogError("Error, unable to locate ModPath : [" + modIdVersionPath + "]");
        }

        return false;
    }

    /// <summary>
    /// Makes both paths absolute, gives each exactly one trailing separator, then compares them by
    /// ordinal, case-sensitive prefix. Example: root /m/Mods/ accepts /m/Mods/abc/2/. It rejects
    /// /m/ModsX/, because the separator blocks a partial-name match, and /m/x/ from /m/Mods/../x.
    /// It also rejects /m/Mods/ itself, which is not strictly longer.
    /// </summary>
    private static bool IsWithinModPath(string modPath, string path)
    {
        string root = Path.GetFullPath(modPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        string full = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        return full.Length > root.Length && full.StartsWith(root, StringComparison.Ordinal);
    }

    /// <summary>
    /// Rebuilds mModConfigurations for joining a server. Every server-listed mod must load at its
    /// exact version, and the first failure returns false with a message naming that mod. The
    /// client's own activated mods load afterwards and are upgraded when unlocked; their failures
    /// are ignored. An id the server already supplied is skipped, because LoadModConfiguration
    /// keeps the first entry per id.
    /// </summary>
    public static bool LoadClientMods(out string errorMessage)
    {
        mModConfigurations = new ModConfigurations();

        string modPath = ModManager.GetModPath();

        if (ModManager.mServerModSettings != null)
        {
            foreach (ServerMod serverMod in ModManager.mServerModSettings.Mods)
            {
                if (!LoadModConfiguration(serverMod.Id, serverMod.Version, false))
                {
                    errorMessage = "Missing mod '" + serverMod.Name + " version " + serverMod.Version;
                    return false;
                }
            }
        }

        ModSettings clientModSettings = PersistentSettings.ClientModSettings;
        if (clientModSettings != null && clientModSettings.Mods != null)
        {
            foreach (ActivatedMod modToLoad in clientModSettings.Mods)
            {
                if (!modToLoad.Locked)
                {
                    int latestVersion = ModManager.GetLatestVersionForMod(modToLoad.Id);
                    if (latestVersion > modToLoad.Version)
                    {
                        modToLoad.Version = latestVersion;
                    }
                }

                LoadModConfiguration(modToLoad.Id, modToLoad.Version, false);
            }
        }

        errorMessage = string.Empty;
        return true;
    }

	void FixedUpdate() {
		if (mbInitialised) {
		}
	}

	/// <summary>
	/// Forwards to every loaded mod in load order, once the first Update has run.
	/// </summary>
	public void SendLowFrequencyUpdate() {
		if (mbInitialised) {
			foreach (FortressCraftMod mod in loadedMods) {
				mod.LowFrequencyUpdate();
			}
		}
	}

	/// <summary>
	/// Returns null when the file is missing. Texture2D.LoadImage resizes the texture to the
	/// decoded image, so the constructor size is only an initial allocation.
	/// </summary>
	public static Texture2D LoadPNG(string filePath) 
	{
		Texture2D tex = null;

		if (File.Exists(filePath)) {
			byte[] fileData = File.ReadAllBytes(filePath);
			tex = new Texture2D(2044, 4088);
			tex.LoadImage(fileData);

			
		} else
			Debug.LogWarning("Error, failed to load texture " + filePath);
		return tex;
	}

	/// <summary>
	/// Calls Register once on each loaded mod and records which entities it creates. A
	/// HandledEntities key resolved through TerrainData binds the mod to the value entry if one is
	/// found, otherwise to the cube entry, and unresolved keys are ignored. For standard entity
	/// types the mod takes the override slot. A later mod in loadedMods replaces an earlier one for
	/// the same entity.
	/// </summary>
	private void RegisterModHandlers() {
		// Reallocated on every call, so any earlier overrides are discarded.
		mOverrideSegmentEntityHandlers = new FortressCraftMod[100];

		foreach (FortressCraftMod mod in loadedMods) {
            ModRegistrationData registrationData = mod.Register();
            if (registrationData != null)
            {
                if (registrationData.HandledEntities != null)
                {
                    foreach (string key in registrationData.HandledEntities)
                    {
                        TerrainDataEntry cube = null;
                        TerrainDataValueEntry value = null;

                        TerrainData.GetCubeByKey(key, out cube, out value);
                        if (value != null)
                        {
                            value.ModEntityHandler = mod;
                            continue;
                        }
                        else if (cube != null)
                        {
                            cube.ModEntityHandler = mod;
                            continue;
                        }
                    }
                }

                if (registrationData.HandledStandardEntities != null)
                {
                    foreach (eSegmentEntity entityType in registrationData.HandledStandardEntities)
                    {
                        mOverrideSegmentEntityHandlers[ (int)entityType ] = mod;
                    }
                }
            }
		}
	}

	/// <summary>
	/// For standard entity types it returns the entity built by the overriding mod. It returns null
	/// when no mod overrides the type or the mod gives no result. For eSegmentEntity.Mod it asks
	/// the cube value's handler first, then the cube entry's handler if that gave nothing.
	/// Otherwise it returns an UnrecognisedEntity, which can carry the entity's raw saved bytes.
	/// </summary>
	public SegmentEntity CreateSegmentEntity(Segment segment, eSegmentEntity entityType, long x, long y, long z, ushort cube, byte flags, ushort lValue, bool loadFromDisk, bool fromNetwork) {
		if (entityType != eSegmentEntity.Mod) {

			FortressCraftMod overrideHandler = mOverrideSegmentEntityHandlers[(int)entityType];

            if (overrideHandler == null)
            {
                return null;
            }

            ModCreateSegmentEntityParameters modCreateSegmentEntityParameters = new ModCreateSegmentEntityParameters(entityType, segment, x, y, z, cube, flags, lValue, loadFromDisk, fromNetwork);

            ModCreateSegmentEntityResults result = overrideHandler.CreateSegmentEntity(modCreateSegmentEntityParameters);

            if (result == null)
            {
                return null;
            }
            // result.Entity may itself be null, and the caller then receives null.
            return result.Entity;

		} else {
            // Mod entity:
            TerrainDataEntry cubeType = TerrainData.mEntries[ (int)cube ];
            // A null entry for the cube type skips both handlers and goes straight to the
            // placeholder.
            if (cubeType != null)
            {
                TerrainDataValueEntry valueType = cubeType.GetValue(lValue);

                ModCreateSegmentEntityResults result = null;

                if (valueType != null && valueType.ModEntityHandler != null)
                {
                    ModCreateSegmentEntityParameters modCreateSegmentEntityParameters = new ModCreateSegmentEntityParameters(entityType, segment, x, y, z, cube, flags, lValue, loadFromDisk, fromNetwork);

                    result = valueType.ModEntityHandler.CreateSegmentEntity(modCreateSegmentEntityParameters);
                }

                // A value handler returning null counts as declining, so the cube-wide handler
                // still gets a chance.
                if (result == null && cubeType.ModEntityHandler != null)
                {
                    ModCreateSegmentEntityParameters modCreateSegmentEntityParameters = new ModCreateSegmentEntityParameters(entityType, segment, x, y, z, cube, flags, lValue, loadFromDisk, fromNetwork);

                    result = cubeType.ModEntityHandler.CreateSegmentEntity(modCreateSegmentEntityParameters);
                }

                if (result != null)
                {
                    return result.Entity;
                }
            }

            return new UnrecognisedEntity(segment, x, y, z, cube, flags, lValue);
		}
	}

    /// <summary>
    /// Disk-thread read callback. It reads the whole stream as UTF-8 XML into mModMappings,
    /// substitutes empty mappings when deserialization yields null, and always reports success.
    /// Lookup tables are not built here; Update calls Distribute once the status is Loaded.
    /// </summary>
    private FCFileLoadAttemptResult ReadModMappingsFile(System.IO.BinaryReader reader, bool isBackup)
    {
        byte[] bytes = reader.ReadBytes((int)reader.BaseStream.Length);
        string mappingsXml = XMLParser.UTF8ByteArrayToString(bytes);

        mModMappings = (ModMappings)XMLParser.DeserializeObject(mappingsXml, typeof(ModMappings));
        
        if (mModMappings == null)
        {
            mModMappings = new ModMappings();
        }

        return FCFileLoadAttemptResult.Successful;
    }

    /// <summary>
    /// Registered write callback. It serializes only the persisted lists, since the counters and
    /// dictionaries are XmlIgnore and are rebuilt by Distribute after the next load.
    /// </summary>
    private bool WriteModMappingsFile(System.IO.BinaryWriter writer)
    {
        if (mModMappings == null)
        {
            mModMappings = new ModMappings();
        }

        string mappingsXml = XMLParser.SerializeObject(mModMappings, typeof(ModMappings), true);
        byte[] bytes = XMLParser.StringToUTF8ByteArray(mappingsXml);
        writer.Write(bytes);
        return true;
    }

    /// <summary>
    /// Same pattern as ReadModMappingsFile, for the settings file. The mods it lists are resolved
    /// later in Update, which also applies version upgrades.
    /// </summary>
    private FCFileLoadAttemptResult ReadModSettingsFile(System.IO.BinaryReader reader, bool isBackup)
    {
        byte[] bytes = reader.ReadBytes((int)reader.BaseStream.Length);
        string settingsXml = XMLParser.UTF8ByteArrayToString(bytes);

        mModSettings = (ModSettings)XMLParser.DeserializeObject(settingsXml, typeof(ModSettings));

        if (mModSettings == null)
        {
            mModSettings = new ModSettings();
        }

        return FCFileLoadAttemptResult.Successful;
    }

    /// <summary>
    /// Writes the current static settings, including any versions upgraded in Update.
    /// </summary>
    private bool WriteModSettingsFile(System.IO.BinaryWriter writer)
    {
        if (mModSettings == null)
        {
            mModSettings = new ModSettings();
        }

        string settingsXml = XMLParser.SerializeObject(mModSettings, typeof(ModSettings), true);
        byte[] bytes = XMLParser.StringToUTF8ByteArray(settingsXml);
        writer.Write(bytes);
        return true;
    }

    /// <summary>
    /// Allocates the next item id from mModMappings, records the key in the list and both lookups,
    /// and marks the mappings file for saving. Example: with NextFreeItemId at 10004 the item gets
    /// 10004 and the counter moves to 10005. A key already present, compared case-insensitively,
    /// throws from the dictionary Add.
    /// </summary>
    public int AddNewItem(string itemKey, ItemType type)
    {
        if (WorldLoadState.State == WorldLoadStateEnum.Playing)
        {
            // Allocation is limited to world initialisation; once the state is Playing this always
            // throws.
            throw new Exception("An illegal call was made to " + typeof(ModManager).Name + "." + System.Reflection.MethodBase.GetCurrentMethod().Name + ".  MODDERS - DO NOT CALL THIS FUNCTION! It is called automatically based on the contents of your configuration files during world initialisation.");
        }

        // At Int32.MaxValue the increment below would wrap.
        if (mModMappings.NextFreeItemId >= Int32.MaxValue)
        {
            throw new Exception("Ran out of free item ids for modding");
        }

        ModItemMap itemMap = new ModItemMap();
        itemMap.Key = itemKey;
        itemMap.ItemId = mModMappings.NextFreeItemId;
        itemMap.Type = type;
        mModMappings.NextFreeItemId++;

        mModMappings.Items.Add(itemMap);
        mModMappings.ItemsByKey.Add(itemMap.Key, itemMap);
        mModMappings.ItemsById.Add(itemMap.ItemId, itemMap);

        mModMappingsFile.MarkDirty(5);

        return itemMap.ItemId;
    }

    /// <summary>
    /// Assigns the next free cube type to a key and marks the mappings dirty. A key already present
    /// with CubeType 0, such as one created by AddNewCubeValue with cube number 0, is filled in
    /// rather than duplicated. A key with a non-zero type throws. The bound check makes 65534 the
    /// largest type handed out.
    /// </summary>
    public ushort AddNewCubeType(string cubeKey, bool hasEntity)
    {
        if (WorldLoadState.State == WorldLoadStateEnum.Playing)
        {
            throw new Exception("An illegal call was made to " + typeof(ModManager).Name + "." + System.Reflection.MethodBase.GetCurrentMethod().Name + ".  MODDERS - DO NOT CALL THIS FUNCTION! It is called automatically based on the contents of your configuration files during world initialisation.");
        }

        if (mModMappings.NextFreeCubeType > (ushort)(ushort.MaxValue - 1))
        {
            throw new Exception("Ran out of free cube types for modding");
        }

        ModCubeMap existingCubeMap;
        if (mModMappings.CubesByKey.TryGetValue(cubeKey, out existingCubeMap))
        {
            if (existingCubeMap.CubeType != 0)
            {
                throw new Exception("Already added a cube type with key '" + cubeKey + "'");
            }

            existingCubeMap.CubeType = mModMappings.NextFreeCubeType;
            existingCubeMap.HasEntity = hasEntity;
            mModMappings.NextFreeCubeType++;

            // Need to save this data straight away in case this world isn't a new one.
            mModMappingsFile.MarkDirty(5);
            return existingCubeMap.CubeType;
        }

        ModCubeMap cubeMap = new ModCubeMap();
        cubeMap.Key = cubeKey;
        cubeMap.CubeType = mModMappings.NextFreeCubeType;
        cubeMap.HasEntity = hasEntity;
        mModMappings.NextFreeCubeType++;

        mModMappings.CubeTypes.Add(cubeMap);
        mModMappings.CubesByKey.Add(cubeMap.Key, cubeMap);

        // Need to save this data straight away in case this world isn't a new one.
        mModMappingsFile.MarkDirty(5);

        return cubeMap.CubeType;
    }

    /// <summary>
    /// Allocates the next value number under a cube type key, creating the cube map first if the
    /// key is new. A new map takes cubeTypeNumber as its type. When the key names a built-in
    /// terrain entry, values start at that entry's ModStartValue; otherwise they start at 0.
    /// Example: ModStartValue 32 gives the first mod value 32 and moves NextFreeValue to 33. A
    /// value key already used under that type, compared case-insensitively, throws.
    /// </summary>
    public ushort AddNewCubeValue(string cubeTypeKey, ushort cubeTypeNumber, string cubeValueKey)
    {
        if (WorldLoadState.State == WorldLoadStateEnum.Playing)
        {
            throw new Exception("An illegal call was made to " + typeof(ModManager).Name + "." + System.Reflection.MethodBase.GetCurrentMethod().Name + ".  MODDERS - DO NOT CALL THIS FUNCTION! It is called automatically based on the contents of your configuration files during world initialisation.");
        }

        ModCubeMap cubeTypeMap;
        if (!mModMappings.CubesByKey.TryGetValue(cubeTypeKey, out cubeTypeMap))
        {
            cubeTypeMap = new ModCubeMap();
            cubeTypeMap.Key = cubeTypeKey;
            cubeTypeMap.CubeType = cubeTypeNumber;

            // If they are adding new values to a cube type that is already define in the game, we need to start from the next available number and not the start
            TerrainDataEntry cubeEntry;
            if (TerrainData.mEntriesByKey.TryGetValue(cubeTypeKey, out cubeEntry))
            {
                cubeTypeMap.NextFreeValue = cubeEntry.ModStartValue;
            }

            mModMappings.CubeTypes.Add(cubeTypeMap);
            mModMappings.CubesByKey.Add(cubeTypeMap.Key, cubeTypeMap);
        }

        if (cubeTypeMap.ValuesByKey.ContainsKey(cubeValueKey))
        {
            throw new Exception("Cube type with key '" + cubeTypeKey + "' already contains a value with key '" + cubeValueKey);
        }

        ModCubeValueMap cubeValueMap = new ModCubeValueMap();
        cubeValueMap.Key = cubeValueKey;
        cubeValueMap.Value = cubeTypeMap.NextFreeValue;
        cubeTypeMap.NextFreeValue++;

        cubeTypeMap.Values.Add(cubeValueMap);
        cubeTypeMap.ValuesByKey.Add(cubeValueMap.Key, cubeValueMap);

        // Need to save this data straight away in case this world isn't a new one.
        mModMappingsFile.MarkDirty(5);

        return cubeValueMap.Value;
    }

    /// <summary>
    /// Looks up a value allocated earlier under a cube type key; both keys are case-insensitive.
    /// Returns false with value 0 when either key is unknown, so only the bool tells a miss apart
    /// from a real value 0.
    /// </summary>
    public bool TryGetCubeValue(string cubeTypeKey, string cubeValueKey, out ushort value)
    {
        ModCubeMap cubeTypeMap;
        ModCubeValueMap cubeValueMap;

        if (mModMappings.CubesByKey.TryGetValue(cubeTypeKey, out cubeTypeMap) && cubeTypeMap.ValuesByKey.TryGetValue(cubeValueKey, out cubeValueMap))
        {
            value = cubeValueMap.Value;
            return true;
        }

        value = (ushort)0;
        return false;
    }

    /// <summary>
    /// Offers the action to every loaded mod without stopping at the first taker. It reports
    /// Consume when any mod asked for it, and null results count as no consumption.
    /// </summary>
    public ModItemActionResults PerformItemAction(ModItemActionParameters parameters)
    {
        ModItemActionResults returnResults = new ModItemActionResults();

        foreach (FortressCraftMod mod in loadedMods)
        {
            ModItemActionResults results = mod.PerformItemAction(parameters);
            if (results != null && results.Consume)
            {
                returnResults.Consume = true;
            }
        }

        return returnResults;
    }

    /// <summary>
    /// Writes settings straight to a world folder, outside the disk thread. It then writes a .crc
    /// sidecar holding DiskUtils.CalculateCrc32 of exactly those bytes, so both files describe the
    /// same content.
    /// </summary>
    public static void SaveModSettings(ModSettings modSettings, string worldPath)
    {
        string path = Path.Combine(worldPath, ModManager.MOD_SETTINGS_CONFIG_FILE);

        string settingsXml = XMLParser.SerializeObject(modSettings, typeof(ModSettings), true);
        byte[] bytes = XMLParser.StringToUTF8ByteArray(settingsXml);
        File.WriteAllBytes(path, bytes);

        string crc = DiskUtils.CalculateCrc32(bytes, 0, bytes.Length);
        File.WriteAllText(path + ".crc", crc);
    }

    /// <summary>
    /// Reads the settings file from a world folder without the disk thread. A missing file, a null
    /// deserialization result or any exception all yield an empty ModSettings. Exceptions are
    /// logged, not rethrown.
    /// </summary>
    public static ModSettings LoadModSettings(string worldPath)
    {
        string path = Path.Combine(worldPath, ModManager.MOD_SETTINGS_CONFIG_FILE);

        try
        {
            if (File.Exists(path))
            {
                byte[] bytes = File.ReadAllBytes(path);
                string settingsXml = XMLParser.UTF8ByteArrayToString(bytes);

                ModSettings loadedSettings = (ModSettings)XMLParser.DeserializeObject(settingsXml, typeof(ModSettings));

                if (loadedSettings == null)
                {
                    loadedSettings = new ModSettings();
                }

                return loadedSettings;
            }
            else
            {
                return new ModSettings();
            }
        }
        catch (Exception e)
        {
            Debug.LogError("Cannot read modsettings.xml file. " + e.Message);
            return new ModSettings();
        }
    }
}



/// <summary>
/// Persisted list of activated mods. XmlArrayItem names each XML element Mod.
/// </summary>
public class ModSettings
{
    [XmlArray]
    [XmlArrayItem("Mod")]
    public List<ActivatedMod> Mods = new List<ActivatedMod>();
}

/// <summary>
/// Locked keeps Version fixed. Unlocked entries are raised to the newest numeric version folder
/// when world or client mods load.
/// </summary>
public class ActivatedMod
{
    public string Id;
    public int Version;
    public bool Locked;
}

public class ModServerSettings
{
    [XmlArray]
    [XmlArrayItem("Mod")]
    public List<ServerMod> Mods = new List<ServerMod>();
}

/// <summary>
/// In this file, Name is used only in LoadClientMods' missing-mod message.
/// </summary>
public class ServerMod
{
    public string Id;
    public string Name;
    public bool IsServerOnlyMod;
    public int Version;
}

/// <summary>
/// The list keeps load order. ModsById allows one configuration per id and is what
/// LoadModConfiguration checks for duplicates.
/// </summary>
public class ModConfigurations
{
    public List<ModConfiguration> Mods = new List<ModConfiguration>();
    public Dictionary<string, ModConfiguration> ModsById = new Dictionary<string, ModConfiguration>();
}

public class ModConfiguration
{
    public string Id;
    public string Name;
    public int Version;
    public bool IsLocalMod;
    public bool IsServerOnlyMod;

    /// <summary>
    /// Not stored in XML. LoadModConfiguration sets it to the mod's version folder.
    /// </summary>
    [XmlIgnore]
    public string Path;
}

public class ModdingServerInfo
{
    public List<ActivatedMod> ActivatedMods = new List<ActivatedMod>();
}

/// <summary>
/// Persisted mapping of mod keys to item ids and cube types for one world. Only Items and CubeTypes
/// go to XML. The counters and case-insensitive lookups are derived, so Distribute must run after
/// deserialization before they are used.
/// </summary>
public class ModMappings
{
    [XmlIgnore]
    public ushort NextFreeCubeType;

    [XmlIgnore]
    public int NextFreeItemId;

    public List<ModItemMap> Items = new List<ModItemMap>();
    public List<ModCubeMap> CubeTypes = new List<ModCubeMap>();

    [XmlIgnore]
    public Dictionary<string, ModItemMap> ItemsByKey = new Dictionary<string, ModItemMap>(StringComparer.InvariantCultureIgnoreCase);
    [XmlIgnore]
    public Dictionary<int, ModItemMap> ItemsById = new Dictionary<int, ModItemMap>();
    [XmlIgnore]
    public Dictionary<string, ModCubeMap> CubesByKey = new Dictionary<string, ModCubeMap>(StringComparer.InvariantCultureIgnoreCase);

    /// <summary>
    /// Rebuilds the lookups and sets each counter to one past the highest stored id, never below
    /// 10000 for items or eCubeTypes.ModMin for cubes. Example: stored items 10000 and 10004 give
    /// NextFreeItemId 10005. A key repeated case-insensitively throws, and so does a repeated item
    /// id, through ItemsById.Add.
    /// </summary>
    public void Distribute()
    {
        if (Items == null)
        {
            Items = new List<ModItemMap>();
        }

        if (CubeTypes == null)
        {
            CubeTypes = new List<ModCubeMap>();
        }

        // Counters are reset before the scan, so calling this again on the same lists gives the
        // same result.
        NextFreeCubeType = eCubeTypes.ModMin;
        NextFreeItemId = 10000;

        ItemsByKey.Clear();
        ItemsById.Clear();
        CubesByKey.Clear();

        foreach (ModItemMap itemMap in Items)
        {
            if (ItemsByKey.ContainsKey(itemMap.Key))
            {
                throw new Exception("Modding configuration contains item with key '" + itemMap.Key + "' multiple times.");
            }

            if (itemMap.ItemId >= NextFreeItemId)
            {
                NextFreeItemId = itemMap.ItemId + 1;
            }

            ItemsByKey.Add(itemMap.Key, itemMap);
            ItemsById.Add(itemMap.ItemId, itemMap);
        }

        foreach (ModCubeMap cubeMap in CubeTypes)
        {
            if (CubesByKey.ContainsKey(cubeMap.Key))
            {
                throw new Exception("Modding configuration contains cube type with key '" + cubeMap.Key + "' multiple times.");
            }
            if (cubeMap.CubeType >= NextFreeCubeType)
            {
                NextFreeCubeType = (ushort)(cubeMap.CubeType + 1);
            }

            CubesByKey.Add(cubeMap.Key, cubeMap);
            // Each cube map rebuilds its own value lookup and raises its value counter.
            cubeMap.Distribute();
        }
    }
}

public class ModItemMap
{
    public string Key;
    public int ItemId;
    public ItemType Type;
}

/// <summary>
/// AddNewCubeType treats CubeType 0 as not yet assigned and fills it in.
/// </summary>
public class ModCubeMap
{
    public string Key;
    public ushort CubeType;
    public bool HasEntity;

    /// <summary>
    /// Not saved, so it is 0 after loading and is raised by Distribute. A map newly created by
    /// AddNewCubeValue may start it at ModStartValue.
    /// </summary>
    [XmlIgnore]
    public ushort NextFreeValue;

    public List<ModCubeValueMap> Values = new List<ModCubeValueMap>();

    [XmlIgnore]
    public Dictionary<string, ModCubeValueMap> ValuesByKey = new Dictionary<string, ModCubeValueMap>(StringComparer.InvariantCultureIgnoreCase);

    /// <summary>
    /// Rebuilds ValuesByKey and raises NextFreeValue to one past the highest stored value, without
    /// ever lowering it. Example: values 0, 1 and 5 give 6. A repeated value key throws.
    /// </summary>
    public void Distribute()
    {
        if (Values == null)
        {
            Values = new List<ModCubeValueMap>();
        }

        ValuesByKey.Clear();

        foreach (ModCubeValueMap valueMap in Values)
        {
            if (ValuesByKey.ContainsKey(valueMap.Key))
            {
                throw new Exception("Modding configuration contains cube value with key '" + valueMap.Key + "' multiple times for cube type with key '" + this.Key + "'");
            }

            if (valueMap.Value >= NextFreeValue)
            {
                NextFreeValue = (ushort)(valueMap.Value + 1);
            }

            ValuesByKey.Add(valueMap.Key, valueMap);
        }
    }
}

public class ModCubeValueMap
{
    public string Key;
    public ushort Value;
}

/// <summary>
/// Placeholder for a mod entity that no handler created. It keeps the entity's saved bytes as they
/// are and writes them back unchanged, so saving keeps the data even though nothing understood it.
/// It never asks for network updates.
/// </summary>
public class UnrecognisedEntity : MachineEntity
{
    private byte[] mEntityData;

    public UnrecognisedEntity(Segment segment, long x, long y, long z, ushort cube, byte flags, ushort lValue)
        : base(eSegmentEntity.Mod, SpawnableObjectEnum.ResearchStation, x, y, z, cube, flags, lValue, Vector3.zero, segment)
    {
    }

    public override bool ShouldSave() {
        return true;
    }

    /// <summary>
    /// Writes nothing when no bytes were read.
    /// </summary>
    public override void Write(System.IO.BinaryWriter writer) {
        if (mEntityData != null && mEntityData.Length > 0)
        {
            writer.Write(mEntityData);
        }
    }

    /// <summary>
    /// Copying the saved data needs a byte count, so only the three-argument overload can be used.
    /// </summary>
    public override void Read(System.IO.BinaryReader reader, int entityVersion) {
        throw new Exception("Default read should not be called on an unrecognised entity.");
    }

    public void Read(System.IO.BinaryReader reader, int entityVersion, int byteCount)
    {
        // BinaryReader.ReadBytes returns fewer bytes if the stream ends early.
        mEntityData = reader.ReadBytes(byteCount);
    }
    
    public override bool ShouldNetworkUpdate() {
        return false;
    }
}

/// <summary>
/// Copies the arguments into the inherited creation fields and adds whether the entity is being
/// loaded from disk or created from the network.
/// </summary>
public class ModCreateSegmentEntityParameters : MachineEntityCreationParameters {
    public bool LoadFromDisk;
    public bool FromNetwork;

    public ModCreateSegmentEntityParameters(eSegmentEntity entityType, Segment segment, long x, long y, long z, ushort cube, byte flags, ushort lValue, bool loadFromDisk, bool fromNetwork)
    {
        Type = entityType;
        this.Segment = segment;
        X = x;
        Y = y;
        Z = z;
        Cube = cube;
        Flags = flags;
        Value = lValue;
        LoadFromDisk = loadFromDisk;
        FromNetwork = fromNetwork;
    }
}

/// <summary>
/// Entity may be left null, and CreateSegmentEntity passes it through.
/// </summary>
public class ModCreateSegmentEntityResults {
    public SegmentEntity Entity;
}
