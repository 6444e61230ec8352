/*
 * Resolves a fixed set of item keys to numeric item IDs once and stores them in static fields, so
 * other code can read an ID without a lookup. Each field starts at -1 and keeps -1 if its key is
 * missing or hidden from the lookup. CacheReferenceIDs must run after ItemEntry has loaded its
 * entries, because GetIDFromKey throws until then. ItemEntry.LoadEntries calls it as its last
 * step. It also changes two ItemEntry flags that affect later lookups.
 */
using UnityEngine;

/// <summary>
/// Abstract with a protected constructor and only static members, so it is never instantiated and
/// serves only as a holder for the cached IDs.
/// </summary>
public abstract class ItemEntries
{
    /// <summary>
    /// -1 is the same value GetIDFromKey returns for a failed lookup, so a field still at -1 after
    /// caching means the key was not found or was hidden.
    /// </summary>
    public static int CopperBar = -1;
    public static int TinBar = -1;
    public static int IronBar = -1;
    public static int LithiumBar = -1;
    public static int TitaniumBar = -1;
    public static int NickelBar = -1;
    public static int GoldBar = -1;
    public static int CopperPipe= -1;
    public static int TinPipe = -1;
    public static int IronPipe = -1;
    public static int LithiumPipe= -1;
    public static int TitaniumPipe= -1;
    public static int NickelPipe= -1;
    public static int GoldPipe= -1;
    public static int CopperPlate = -1;
    public static int TinPlate = -1;
    public static int IronPlate = -1;
    public static int LithiumPlate= -1;
    public static int TitaniumPlate= -1;
    public static int NickelPlate= -1;
    public static int GoldPlate= -1;
    public static int CopperHousing = -1;
    public static int TinHousing = -1;
    public static int IronHousing = -1;
    public static int LithiumHousing= -1;
    public static int TitaniumHousing= -1;
    public static int NickelHousing= -1;
    public static int GoldHousing= -1;
    public static int CopperWire= -1;
    public static int TinWire= -1;
    public static int IronWire= -1;
    public static int LithiumWire= -1;
    public static int TitaniumWire= -1;
    public static int NickelWire= -1;
    public static int GoldWire= -1;
    public static int CopperCoil= -1;
    public static int TinCoil= -1;
    public static int IronCoil= -1;
    public static int LithiumCoil= -1;
    public static int TitaniumCoil= -1;
    public static int NickelCoil= -1;
    public static int GoldCoil= -1;
    public static int BasicPCB= -1;
    public static int PrimaryPCB= -1;
    public static int HardenedPCB= -1;
    public static int ChargedPCB = -1;
    public static int LightweightPCB = -1;
    public static int FortifiedPCB = -1;
    public static int ConductivePCB = -1;
    public static int BasicExperiment= -1;
    public static int SimplifiedExperiment= -1;
    public static int IntermediateExperiment= -1;
    public static int ComplexExperiment= -1;
    public static int AdvancedExperiment= -1;
    public static int XL_Experiment= -1;
    public static int UltimateExperiment= -1;
    public static int MineCartT1= -1;
    public static int MineCartT2= -1;
    public static int MineCartT3= -1;
    public static int PowerCoil = -1;
    public static int ChargeableExplosive = -1;
    public static int LocationMarker = -1;

    protected ItemEntries()
    {
    }

    //key cache
    public static void CacheReferenceIDs()
    {
        // Turning the search-error flag on while caching makes each key that fails to resolve log
        // a warning naming it. The flag is turned back off at the end, so later failed lookups
        // stay quiet.
        ItemEntry.mbShowSearchError = true;
        // Passing true for includeHidden lets hidden entries resolve too, so a field gets a real
        // ID even when its item has Hidden set.
        PowerCoil = ItemEntry.GetIDFromKey("PowerCoil", true);
        ChargeableExplosive = ItemEntry.GetIDFromKey("ChargeableExplosive", true);
        LocationMarker = ItemEntry.GetIDFromKey("LocationMarker", true);

        // Keys are matched case-insensitively through ItemEntry.mEntriesByKey, so a key differing
        // only in letter case from the XML still resolves.
        CopperBar = ItemEntry.GetIDFromKey("CopperBar", true);
        TinBar = ItemEntry.GetIDFromKey("TinBar", true);
        IronBar = ItemEntry.GetIDFromKey("IronBar", true);
        LithiumBar = ItemEntry.GetIDFromKey("LithiumBar", true);
        TitaniumBar = ItemEntry.GetIDFromKey("TitaniumBar", true);
        NickelBar = ItemEntry.GetIDFromKey("NickelBar", true);
        GoldBar = ItemEntry.GetIDFromKey("GoldBar", true);
        CopperPlate = ItemEntry.GetIDFromKey("CopperPlate", true);
        TinPlate = ItemEntry.GetIDFromKey("TinPlate", true);
        IronPlate = ItemEntry.GetIDFromKey("IronPlate", true);
        LithiumPlate = ItemEntry.GetIDFromKey("LithiumPlate", true);
        TitaniumPlate = ItemEntry.GetIDFromKey("TitaniumPlate", true);
        NickelPlate = ItemEntry.GetIDFromKey("NickelPlate", true);
        GoldPlate = ItemEntry.GetIDFromKey("GoldPlate", true);
        CopperWire = ItemEntry.GetIDFromKey("CopperWire", true);
        TinWire = ItemEntry.GetIDFromKey("TinWire", true);
        IronWire = ItemEntry.GetIDFromKey("IronWire", true);
        LithiumWire = ItemEntry.GetIDFromKey("LithiumWire", true);
        TitaniumWire = ItemEntry.GetIDFromKey("TitaniumWire", true);
        NickelWire = ItemEntry.GetIDFromKey("NickelWire", true);
        GoldWire = ItemEntry.GetIDFromKey("GoldWire", true);
        CopperHousing = ItemEntry.GetIDFromKey("CopperHousing", true);
        TinHousing = ItemEntry.GetIDFromKey("TinHousing", true);
        IronHousing = ItemEntry.GetIDFromKey("IronHousing", true);
        LithiumHousing = ItemEntry.GetIDFromKey("LithiumHousing", true);
        TitaniumHousing = ItemEntry.GetIDFromKey("TitaniumHousing", true);
        NickelHousing = ItemEntry.GetIDFromKey("NickelHousing", true);
        GoldHousing = ItemEntry.GetIDFromKey("GoldHousing", true);
        CopperCoil = ItemEntry.GetIDFromKey("CopperCoil", true);
        TinCoil = ItemEntry.GetIDFromKey("TinCoil", true);
        IronCoil = ItemEntry.GetIDFromKey("IronCoil", true);
        LithiumCoil = ItemEntry.GetIDFromKey("LithiumCoil", true);
        TitaniumCoil = ItemEntry.GetIDFromKey("TitaniumCoil", true);
        NickelCoil = ItemEntry.GetIDFromKey("NickelCoil", true);
        GoldCoil = ItemEntry.GetIDFromKey("GoldCoil", true);
        BasicPCB = ItemEntry.GetIDFromKey("BasicPCB", true);
        PrimaryPCB = ItemEntry.GetIDFromKey("PrimaryPCB", true);
        HardenedPCB = ItemEntry.GetIDFromKey("HardenedPCB", true);
        ChargedPCB = ItemEntry.GetIDFromKey("ChargedPCB", true);
        LightweightPCB = ItemEntry.GetIDFromKey("LightweightPCB", true);
        FortifiedPCB = ItemEntry.GetIDFromKey("FortifiedPCB", true);
        ConductivePCB = ItemEntry.GetIDFromKey("ConductivePCB", true);
        CopperPipe = ItemEntry.GetIDFromKey("CopperPipe", true);
        TinPipe = ItemEntry.GetIDFromKey("TinPipe", true);
        IronPipe = ItemEntry.GetIDFromKey("IronPipe", true);
        LithiumPipe = ItemEntry.GetIDFromKey("LithiumPipe", true);
        TitaniumPipe = ItemEntry.GetIDFromKey("TitaniumPipe", true);
        NickelPipe = ItemEntry.GetIDFromKey("NickelPipe", true);
        GoldPipe = ItemEntry.GetIDFromKey("GoldPipe", true);

        // The field names here differ from the XML keys they look up; the string literals are what
        // must match the item data.
        BasicExperiment = ItemEntry.GetIDFromKey("BasicExperimentalPod", true);
        SimplifiedExperiment = ItemEntry.GetIDFromKey("SimplifiedExperimentalPod", true);
        IntermediateExperiment = ItemEntry.GetIDFromKey("IntermediateExperimentalPod", true);
        ComplexExperiment = ItemEntry.GetIDFromKey("ComplexExperimentalPod", true);
        AdvancedExperiment = ItemEntry.GetIDFromKey("AdvancedExperimentalPod", true);
        XL_Experiment = ItemEntry.GetIDFromKey("XLExperimentalPod", true);
        UltimateExperiment = ItemEntry.GetIDFromKey("UltimateExperimentalPod", true);
        MineCartT1 = ItemEntry.GetIDFromKey("BasicMinecart", true);
        MineCartT2 = ItemEntry.GetIDFromKey("FastMinecart", true);
        MineCartT3 = ItemEntry.GetIDFromKey("LargeMinecart", true);
        // Once caching is finished, search errors are silenced again.
        ItemEntry.mbShowSearchError = false;
        // From here on, any call to ItemEntry.GetIDFromName logs a warning, pushing code toward
        // the cached fields above.
        ItemEntry.mbGiveNonCacheWarning = true;
    }
}
