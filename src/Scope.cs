/*
 * Rolls a weapon scope's minimum bloom and damage bonus range from a level and a quality, then
 * names the scope by its bloom, with lower bloom giving better-sounding prefixes. SetAffixes runs
 * after construction and after loading, because names are not saved. SaveToStream and
 * LoadFromStream share one five-field order.
 */
using UnityEngine;
using System.IO;


public class Scope
{
	public int miLvl;
	public eQuality meQuality;
	public float mrMinBloom;
	public float mrMinDamageBonus;
	public float mrMaxDamageBonus;
	Weapon mWeapon;
	public string mnPrefix;
	public string mName;
	
	
	public Scope(int iLvl, Weapon lOwner, eQuality leQuality)
	{
		mnPrefix = "Unset";
		iLvl += (int)leQuality;
		miLvl = iLvl;
		mWeapon = lOwner;
		meQuality = leQuality;
		
		// The bounds fall as the level rises and stop at 0. Example: level 30 gives 70 and 90.
		int minVal = 100 - iLvl;
		int maxVal = 100 - iLvl / 3;
		
		if(minVal < 0)
			minVal = 0;
			
		if(maxVal < 0)
			maxVal = 0;
		
		mrMinBloom = mWeapon.mRand.Next(minVal,maxVal);
		
		Debug.Log("Scope has Minimum Bloom "+(mrMinBloom/1.0f).ToString("F2"));

		minVal = iLvl;
		maxVal = iLvl * 2;
		mrMinDamageBonus = (int)(lOwner.mRand.Next(minVal, maxVal));
		

		minVal = iLvl;
		maxVal = iLvl * 2;
		mrMaxDamageBonus = (int)(lOwner.mRand.Next(minVal, maxVal));
		
		// This keeps the max bonus at or above the min, since both come from the same
		// level-to-double-level range.
		if(mrMaxDamageBonus < mrMinDamageBonus)
		{
			mrMaxDamageBonus = mrMinDamageBonus+1;
		}
		
		
		SetAffixes();
	}
	
	
	
	public Scope()
	{
		miLvl = -1;
	}
	
	
	public void SetAffixes()
	{
		// The last threshold passed wins: bloom 75 gives "Careless", and 10 or less stays
		// "Perfect".
		mnPrefix = "Perfect";
		if (mrMinBloom > 10)
            mnPrefix = "Deadly";
        if (mrMinBloom > 20)
            mnPrefix = "Exact";
        if (mrMinBloom > 30)
            mnPrefix = "Precise";
        if (mrMinBloom > 40)
            mnPrefix = "Accurate";
        if (mrMinBloom > 50)
            mnPrefix = "Careful";
        if (mrMinBloom > 60)
            mnPrefix = "Balanced";
        if (mrMinBloom > 70)
            mnPrefix = "Careless";
        if (mrMinBloom > 80)
            mnPrefix = "Crappy";
        if (mrMinBloom > 90)
            mnPrefix = "Lax";
        if (mrMinBloom > 100)
            mnPrefix = "Sloppy";
        if (mrMinBloom > 120)
            mnPrefix = "Inaccurate";
        if (mrMinBloom > 150)
            mnPrefix = "Useless";


        mName = mnPrefix + " Scope";
        
    }
	
	internal void SaveToStream(System.IO.BinaryWriter lWriter)
	{
		lWriter.Write((int)miLvl);
		lWriter.Write((int)meQuality);
		lWriter.Write(mrMinBloom);
		lWriter.Write(mrMinDamageBonus);
		lWriter.Write(mrMaxDamageBonus);
	}
	

	internal void LoadFromStream(System.IO.BinaryReader lReader)
	{
		miLvl = lReader.ReadInt32();
		meQuality = (eQuality)lReader.ReadInt32();
		mrMinBloom = lReader.ReadSingle();
		mrMinDamageBonus = lReader.ReadSingle();
		mrMaxDamageBonus = lReader.ReadSingle();
		

		SetAffixes();
	}
	
	 internal string GetName()
    {
        string lsName = mnPrefix+" Scope";
		return lsName;
    }
}
