/*
 * Identifies a block by a kind id and an int value, uses both fields for equality and hashing, and
 * converts a pair to and from text of the form type#value, which Deserialise reads back.
 */
using System;
using UnityEngine;

public struct CubeType : IEquatable<CubeType> 
{
    public ushort type;
    public int value;

    public CubeType(ushort type, int value)
    {
        this.type = type;
        this.value = value;
    }

    /// <summary>
    /// Kind 0, the same id as None, with value -1; Serialise gives "0#-1", which Deserialise parses
    /// back into Invalid.
    /// </summary>
    public static readonly CubeType Invalid = new CubeType(0, -1);
    /// <summary>The empty block kind, as a plain id.</summary>
    public const ushort None = eCubeTypes.NULL;

    public bool Equals(CubeType other)
    {
        return this == other;
    }

    public override bool Equals(object obj)
    {
        return obj is CubeType && this == (CubeType)obj;
    }

    public override int GetHashCode()
    {
        unchecked
        {
            // For type 3 and value 2: (17*23+3)*23+2 = 9064.
            int hash = 17;
            hash = hash * 23 + type.GetHashCode();
            hash = hash * 23 + value.GetHashCode();
            return hash;
        }
    }

    public override string ToString()
    {
        return TerrainData.GetNameForValue(type, (ushort)value);
    }

    public string Serialise()
    {
        return string.Format("{0}#{1}", type, value);
    }

    public static CubeType Deserialise(string text)
    {
        var parts = text.Split('#');
        // Text with no '#' or with more than one fails here; a part that isn't a number makes
        // int.Parse throw instead.
        if(parts.Length != 2)
        {
            Debug.LogWarning("CubeType deserialisation failed!: " + text);
            return Invalid;
        }
        return new CubeType()
        {
            type = (ushort)int.Parse(parts[0]),
            value = int.Parse(parts[1])
        };
    }

    public static bool operator ==(CubeType a, CubeType b)
    {
        return a.type == b.type && a.value == b.value;
    }
    public static bool operator !=(CubeType a, CubeType b)
    {
        return a.type != b.type || a.value != b.value;
    }
}
