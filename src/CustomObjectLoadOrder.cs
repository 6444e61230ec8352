/*
 * Pairs a design with a slot and a load-order type. Equals compares the design by reference and
 * both value fields by value.
 */
using UnityEngine;

public struct CustomObjectLoadOrder
{
	public CustomObjectDesign mDesign;
	public int mSlot;
    public eCustomObjectLoadOrderType mType;

    public bool Equals(CustomObjectLoadOrder other)
    {
		return (this.mDesign == other.mDesign) && (this.mSlot == other.mSlot) && (this.mType == other.mType);
    }
}
