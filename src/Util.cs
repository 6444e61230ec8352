/*
 * Static helpers for math, file-name cleanup, NGUI label and sprite handling, and looking up an
 * item's icon, tint and stack count for display.
 */
using System;
using UnityEngine;

public static class Util
{
    public static string InvalidCharsPattern;
    public static long Abs(long val)
    {
        // In an unchecked context, negating long.MinValue wraps back to long.MinValue.
        return (val < 0) ? -val : val;
    }

    public static Vector3 LerpProperly(Vector3 from, Vector3 to, float t)
    {
        // t is not clamped, so values outside 0 to 1 extrapolate.
        return from + (to - from) * t; //Done to force it override edge cases for infinity. See http://answers.unity3d.com/questions/172739/transformposition-compare-broken/172804#172804
    }

	public static string MakeDiskSafe(string input)
	{
		// InvalidCharsPattern must be set before this is called; every match of it is deleted.
		return System.Text.RegularExpressions.Regex.Replace(input,InvalidCharsPattern, string.Empty);
	}
    
    public static float GetLabelHeight(UILabel label)
    {
        return label.font.CalculatePrintedSize(label.processedText, true, UIFont.SymbolStyle.Colored).y * label.transform.localScale.y;
    }

    public static void SetNGUIIcon(this UISprite sprite, string spriteName)
    {
        sprite.spriteName = spriteName;
        // An empty or unknown sprite name falls back to the "NoIcon" sprite.
        if (sprite.GetAtlasSprite() == null)
        {
            sprite.spriteName = "NoIcon";
        }
    }

    public static void SetNGUIHelpImage(UISprite sprite, string spriteName)
    {
        sprite.spriteName = spriteName;
        if (sprite.GetAtlasSprite() == null)
        {
            sprite.spriteName = "NoIcon";
        }
    }

    public static void GetIconAndCount(ItemBase item, out string iconName, out int count, out Color color)
    {
        // Unresearched items keep the "Unknown" icon and white tint but still report their real
        // count. Non-stack items count 1, and only colorised cube types get a tint.
        iconName = "Unknown";
        bool lbIsKnown = WorldScript.mLocalPlayer.mResearch.IsKnown(item);
        color = Color.white;

        count = 1;
        // Find out what's being placed
        if (item.mType == ItemType.ItemCubeStack)
        {
            ItemCubeStack lICS = item as ItemCubeStack;
            if (lbIsKnown)
            {
                iconName = TerrainData.GetIconNameForValue(lICS.mCubeType, lICS.mCubeValue);
                if (CubeHelper.IsColorised(lICS.mCubeType))
                {
                    color = PlayerPainter.FromValue(lICS.mCubeValue);
                }
            }
            count = lICS.mnAmount;
        }
        else
        {
            if (lbIsKnown)
            {
                iconName = ItemEntry.mEntries[item.mnItemID].Sprite;
            }
            if (item.mType == ItemType.ItemStack)
            {
                count = (item as ItemStack).mnAmount;
            }
        }
    }
}
