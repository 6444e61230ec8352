/*
 * Answers questions about "material" keys that may name either an item from the ItemEntry registry
 * or a terrain cube type and value from TerrainData. Every key-based method checks the item
 * registry first and only then the cube data. For cubes, a specific value entry takes precedence
 * over its cube type. When nothing matches, the methods return null, a default text, or false.
 */
using System;

public class MaterialData
{
    public static bool IsMaterial(string key)
    {
        // Items are checked before cubes; the result is true if either registry knows the key.
        return ItemEntry.IsItem(key) || TerrainData.IsCubeOrValue(key);
    }

    // this function is slow and not guaranteed to be unique!
    public static string GetKeyByName(string name)
    {
        // Matches the display name, excluding hidden items, via the linear scan in
        // ItemEntry.GetIDFromName. That call throws before items load and logs a warning once the
        // ID cache has been built.
        int itemID = ItemEntry.GetIDFromName(name, false);
        if (itemID == -1)
        {
            ushort cubeType;
            ushort cubeValue;
            TerrainData.GetCubeForName(name, out cubeType, out cubeValue);
            // A cube type of 0 is how this method treats "no cube has that name".
            if (cubeType == 0) {
                return null;
            }
            return TerrainData.GetCubeKey(cubeType, cubeValue);
        }
        else
        {
            ItemEntry entry;
            if (ItemEntry.mEntriesById.TryGetValue(itemID, out entry))
            {
                return entry.Key;
            }
        }
        return null;
    }

    public static string GetNameByKey(string key)
    {
        return GetNameByKey(key, "Unrecognised material");
    }

    // Check the item registry first, then search the cube types for the key
    public static string GetNameByKey(string key, string defaultText)
    {
        ItemEntry entry;
        if (ItemEntry.mEntriesByKey.TryGetValue(key, out entry))
        {
            return entry.Name;
        }

        TerrainDataEntry cubeEntry;
        TerrainDataValueEntry cubeValueEntry;
        TerrainData.GetCubeByKey(key, out cubeEntry, out cubeValueEntry);

        // A value entry is more specific than its cube type, so its name is preferred. Only when
        // no value matched is the cube's own name used.
        if (cubeValueEntry != null)
        {
            return cubeValueEntry.Name;
        }
        if (cubeEntry != null)
        {
            return cubeEntry.Name;
        }

        return defaultText;
    }

    public static string GetPluralNameByKey(string key)
    {
        return GetPluralNameByKey(key, "Unrecognised materials");
    }
    // Similarly
    public static string GetPluralNameByKey(string key, string defaultText)
    {
        ItemEntry entry;
        if (ItemEntry.mEntriesByKey.TryGetValue(key, out entry))
        {
            if (String.IsNullOrEmpty(entry.Plural))
            {
                // An empty or missing Plural is built by appending "s" to the name, so Name "Pipe"
                // gives "Pipes". The same rule applies to the cube branches below.
                return entry.Name + "s";
            }
            else
            {
                return entry.Plural;
            }
        }

        TerrainDataEntry cubeEntry;
        TerrainDataValueEntry cubeValueEntry;
        TerrainData.GetCubeByKey(key, out cubeEntry, out cubeValueEntry);

        if (cubeValueEntry != null)
        {
            if (String.IsNullOrEmpty(cubeValueEntry.Plural))
            {
                return cubeValueEntry.Name + "s";
            }
            else
            {
                return cubeValueEntry.Plural;
            }
        }
        if (cubeEntry != null)
        {
            if (String.IsNullOrEmpty(cubeEntry.Plural))
            {
                return cubeEntry.Name + "s";
            }
            else
            {
                return cubeEntry.Plural;
            }
        }

        return defaultText;
    }

    /// <summary>
    /// Get the material key for an item id or cube type id and value.
    /// </summary>
    public static string GetKey(int itemID, ushort cubeType, ushort cubeValue)
    {
        // Any non-negative itemID selects the item path. An ID not in the registry returns null
        // without trying the cube arguments. Only a negative itemID uses cubeType and cubeValue.
        if (itemID >= 0)
        {
            ItemEntry entry;
            if (ItemEntry.mEntriesById.TryGetValue(itemID, out entry))
            {
                return entry.Key;
            }
            return null;
        }
        else
        {
            return TerrainData.GetCubeKey(cubeType, cubeValue);
        }
    }

    /// <summary>
    /// Gets a numeric key for the key provided, returns -1 if the key is a cube value.. use GetKey in that case.
    /// Returns false if the key could not be found.
    /// </summary>
    public static bool GetItemIdOrCubeValues(string key, out int itemId, out ushort cubeType, out ushort cubeValue)
    {
        ItemEntry itemEntry;
        if (ItemEntry.mEntriesByKey.TryGetValue(key, out itemEntry))
        {
            // For an item key the cube outputs are zeroed. Callers distinguish the two cases by
            // itemId being -1 or not.
            itemId = itemEntry.ItemID;
            cubeType = 0;
            cubeValue = 0;
            return true;
        }

        itemId = -1;

        TerrainDataEntry cubeEntry;
        TerrainDataValueEntry cubeValueEntry;
        TerrainData.GetCubeByKey(key, out cubeEntry, out cubeValueEntry);

        if (cubeValueEntry != null)
        {
            // The cube type is read from cubeEntry here, which relies on GetCubeByKey returning
            // the parent cube entry alongside any value entry.
            cubeType = cubeEntry.CubeType;
            cubeValue = (ushort)cubeValueEntry.Value;
            return true;
        }
        if (cubeEntry != null)
        {
            cubeType = cubeEntry.CubeType;
            // A key naming only a cube type reports that type's DefaultValue as the cube value.
            cubeValue = (ushort)cubeEntry.DefaultValue;
            return true;
        }
        cubeType = 0;
        cubeValue = 0;
        return false;
    }
}
