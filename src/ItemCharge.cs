/*
 * An item that carries a charge level, kept as a float and saved as a four-byte single.
 */
using System.IO;

public class ItemCharge : ItemBase
{
    public float mChargeLevel;

    /// <summary>
    /// The integer charge level passed in is converted to a float when stored.
    /// </summary>
    public ItemCharge( int itemEntryID, int chargeLevel ) : base( ItemType.ItemCharge, itemEntryID )
    {
        mChargeLevel = chargeLevel;
    }

    public override void Read( BinaryReader reader, int itemVersion )
    {
        this.mChargeLevel = reader.ReadSingle();
    }

    public override void Write( BinaryWriter writer )
    {
        writer.Write( this.mChargeLevel );
    }
}
