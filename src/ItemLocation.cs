/*
 * An item that stores a world position as three longs and a look direction as three floats, 36
 * bytes in all.
 */
using UnityEngine;
using System.IO;

public class ItemLocation : ItemBase
{
    public long mLocX;
    public long mLocY;
    public long mLocZ;
    public Vector3 mLookVector;

    public ItemLocation( int itemEntryID, long x, long y, long z, Vector3 look ) : base( ItemType.ItemLocation, itemEntryID )
    {
        mLocX = x;
        mLocY = y;
        mLocZ = z;
        mLookVector = look;
    }

    /// <summary>
    /// Read must mirror Write's field order exactly. Changing one without the other misaligns the
    /// data, which ItemFile then logs and skips past.
    /// </summary>
    public override void Read( BinaryReader reader, int itemVersion )
    {
        mLocX = reader.ReadInt64();
        mLocY = reader.ReadInt64();
        mLocZ = reader.ReadInt64();
        float x = reader.ReadSingle();
        float y = reader.ReadSingle();
        float z = reader.ReadSingle();
        mLookVector = new Vector3( x, y, z );
    }

    public override void Write( BinaryWriter writer )
    {
        writer.Write( this.mLocX );
        writer.Write( this.mLocY );
        writer.Write( this.mLocZ );
        writer.Write( mLookVector.x );
        writer.Write( mLookVector.y );
        writer.Write( mLookVector.z );
    }
}
