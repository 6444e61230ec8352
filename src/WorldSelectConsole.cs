/*
 * Each console shows one world slot, picked by its ID converted to a 0-based index at Start. If a
 * world exists there it shows the world path and segment holder, otherwise No World, lowering the
 * lowest free index shared by all consoles.
 */
using UnityEngine;
using System;

public class WorldSelectConsole : MonoBehaviour 
{
    private GameObject WorldSegmentHolder;
    private TextMesh WorldName;
    public static WorldData[] maWorldData;
    public static ModSettings[] maModSettings;
    public int ID = -1;
    /// <summary>
    /// Starts at Int32.MaxValue so the first empty console lowers it; it is only ever decreased.
    /// </summary>
    public static int mnLowestFreeIndex = Int32.MaxValue;

    public static WorldData GetWorldData(int index)
    {
        // Out-of-range indexes return null rather than throwing.
        if (index < 0 || index >= maWorldData.Length)
            return null;

        return maWorldData[index];
    }

    public static ModSettings GetModSettings(int index)
    {
        if (index < 0 || index >= maModSettings.Length)
            return null;

        return maModSettings[index];
    }

    // Use this for initialization
    void Start()
    {
        if (ID == -1)
        {
            Debug.LogError("WorldSelectConsole has missing ID");
        }
        // ID is 1-based; e.g. ID 1 reads maWorldData[0].
        ID--; //convert the ID number to an index

        Transform holderT = transform.Search("WorldSegmentHolder");
        WorldSegmentHolder = holderT.gameObject;
        WorldSegmentHolder.SetActive(false);

        WorldName = transform.Search("Table Name").gameObject.GetComponent<TextMesh>();

        UpdateConsole();
    }

    public void UpdateConsole()
    {
        // maWorldData must be filled before Start runs, as it is read here without a null check.
        if (ID < maWorldData.Length)
        {
            WorldName.text = maWorldData[ID].mPath;

            Debug.Log("console " + ID + " found name: " + maWorldData[ID].mPath);
            WorldSegmentHolder.SetActive(true);
            WorldSelectPanelScript.RemoveSuggestionName(maWorldData[ID].mPath);
        }
        else
        {
            WorldName.text = "No World";
            WorldSegmentHolder.SetActive(false);
            if (ID < mnLowestFreeIndex)
                mnLowestFreeIndex = ID;
        }
    }
}
