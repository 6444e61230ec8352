/*
 * XML-serialisable metadata for one schematic, read or written by InjectionFolder for each
 * schematic file. The path and cubeData fields are marked XmlIgnore, so they are not stored in the
 * XML. The constructor's defaults are what a newly written metadata file contains.
 */
using System.Xml.Serialization;
using UnityEngine;
using System.IO.Compression;
using Ionic.Zlib;

public class InjectionData
{
    [XmlIgnore]
    public string path;

    [XmlIgnore]
    public CopyPasteEntry cubeData;

    public string name;
    public string creator;
    public string description;
    public Vector3 anchor;
    /// <summary>
    /// Relative weight used by InjectionFolder.GetRandomEntry; the default is 1.
    /// </summary>
    public int rarityWeight;

    public bool foundation;

    public ushort foundationBlock;
    public ushort foundationValue;

    public bool rotate;
    public bool mirror;

    //---------------
    // leaf 
    //---------------
    public bool randomiseLeaves;


    public InjectionData()
    {
        path = string.Empty;
        name = string.Empty;
        creator = string.Empty;
        description = string.Empty;
        anchor = Vector3.zero;
        rarityWeight = 1;
        foundation = false;
        foundationBlock = 0;
        foundationValue = 0;
        rotate = false;
        mirror = false;
        randomiseLeaves = false;
    }
}
