/*
 * Holds one handbook suggestion: a type, a relevance score, a reason text, and identity fields
 * whose meaning depends on the type. Static factories fill the fields each type uses. SameAs
 * checks whether two entries name the same thing. RelevanceSorter orders entries from most to
 * least relevant.
 */
using System;

public class HandbookContextEntry
{
    public int Relevance;
    public eHandbookContextType Type;

    // Optional. Used by Guide, EligibleProject, CompletedProject
    public string Name;

    // Used by Material
    public ushort CubeType;
    public ushort CubeValue;
    /// <summary>
    /// -1 means no item, so a Material entry is identified by CubeType and CubeValue instead.
    /// </summary>
    public int ItemId = -1;

    public int Index;

    public string Reason;

    public HandbookContextEntry()
    {
    }

    public bool SameAs( HandbookContextEntry entry )
    {
        // Only the identity fields are compared; Relevance, Reason and Index may differ between
        // entries that count as the same. Types not listed in the switch match on Type alone.
        if( entry.Type != Type ) return false;

        switch( entry.Type )
        {
            case eHandbookContextType.CompletedProject:
            case eHandbookContextType.EligibleProject:
            case eHandbookContextType.Guide:
                if( entry.Name != Name ) return false;
                break;
            case eHandbookContextType.Material:
                // All three fields must match. An item entry keeps cube fields at 0 and a cube
                // entry keeps ItemId at -1, so the two kinds never match each other.
                if( entry.ItemId != ItemId || entry.CubeType != CubeType || entry.CubeValue != CubeValue ) return false;
                break;
        }

        return true;
    }

    public static HandbookContextEntry Guide( int relevance, string handle )
    {
        return new HandbookContextEntry
        {
            Relevance = relevance,
            Type = eHandbookContextType.Guide,
            Name = handle,
            Reason = "Suggested Guide",
        };
    }

    public static HandbookContextEntry EligibleProject( int relevance, string key )
    {
        return new HandbookContextEntry
        {
            Relevance = relevance,
            Type = eHandbookContextType.EligibleProject,
            Name = key,
            Reason = "Eligible Research Project",
        };
    }

    public static HandbookContextEntry CompletedProject( int relevance, string key )
    {
        return new HandbookContextEntry
        {
            Relevance = relevance,
            Type = eHandbookContextType.CompletedProject,
            Name = key,
            Reason = "Completed Research Project",
        };
    }

    public static HandbookContextEntry Material( int relevance, int itemId, string reason )
    {
        return new HandbookContextEntry
        {
            Relevance = relevance,
            Type = eHandbookContextType.Material,
            ItemId = itemId,
            Reason = reason,
        };
    }

    public static HandbookContextEntry Material( int relevance, ushort cubeType, ushort cubeValue, string reason )
    {
        return new HandbookContextEntry
        {
            Relevance = relevance,
            Type = eHandbookContextType.Material,
            ItemId = -1,
            CubeType = cubeType,
            CubeValue = cubeValue,
            Reason = reason,
        };
    }

    public static HandbookContextEntry Material( int relevance, int itemId, ushort cubeType, ushort cubeValue, string reason )
    {
        return new HandbookContextEntry
        {
            Relevance = relevance,
            Type = eHandbookContextType.Material,
            ItemId = itemId >= 0 ? itemId : -1,
            CubeType = itemId < 0 ? cubeType : (ushort)0,
            CubeValue = itemId < 0 ? cubeValue : (ushort)0,
            Reason = reason,
        };
    }

    public static int RelevanceSorter( HandbookContextEntry e1, HandbookContextEntry e2 )
    {
        // Comparing e2 to e1 sorts in descending order: for relevances 1 and 5 this returns 1, so
        // the entry with 5 comes first.
        return e2.Relevance.CompareTo( e1.Relevance );
    }
}
