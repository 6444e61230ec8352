/*
 * Rolls an ammo clip's stats from a level and a quality using the owning weapon's random source,
 * then builds its display name from those stats. The leveled constructor adds the quality's
 * integer value to the level, rolls clip size, charge rate and a damage bonus range, and then
 * calls ConfigureAffixes. SaveToStream and LoadFromStream handle the same seven values in the same
 * order. Names are not stored; ConfigureAffixes rebuilds them after loading.
 */
using UnityEngine;
using System.IO;
public class AmmoClip
{
	public enum eType
	{
		eStandard,
		eEnergy
	}
	public eType meType;
	public int mnAmmoPerClip;
	public float mrChargeRate;
	public eQuality meQuality;
	public int miLvl;
	Weapon weapon;
	public string mPrefix;
	public string mSuffix;
	public float mrMinDamageBonus;
	public float mrMaxDamageBonus;
	public string mName;
	
	public AmmoClip(int iLvl, Weapon lOwner, eQuality leQuality)
	{
		// Quality raises the effective level, so every later roll and the saved miLvl use the sum.
		iLvl += (int)leQuality;
		miLvl = iLvl;
		weapon = lOwner;
		meQuality = leQuality;
		meType = eType.eStandard;
		
		int minVal = iLvl;
		int maxVal = iLvl*3;
		
		mnAmmoPerClip = (int)(lOwner.mRand.Next(minVal,maxVal));
		
		// The charge bounds shrink as the level rises and are floored at 10 and 15. Example: level
		// 10 gives bounds 195 and 440, and dividing by 100 then inverting turns that into a charge
		// rate between about 0.23 and 0.51, so a larger roll yields a smaller rate.
		maxVal = 500 - (int)(iLvl * 6.0f);
		minVal = 250 - (int)(iLvl * 5.5f);
		if(maxVal < 15)
			maxVal = 15;
		
		if(minVal < 10)
			minVal = 10;
		
		mrChargeRate = (int)(lOwner.mRand.Next(minVal,maxVal));
		
		mrChargeRate /= 100;
		mrChargeRate = 1 / mrChargeRate;
		
		minVal = iLvl;
		maxVal = iLvl * 2;
		mrMinDamageBonus = (int)(lOwner.mRand.Next(minVal, maxVal));
		
		
		minVal = iLvl;
		maxVal = iLvl * 2;
		mrMaxDamageBonus = (int)(lOwner.mRand.Next(minVal, maxVal));
		
		// Both bonuses are rolled from the same level-to-double-level range, so this step keeps
		// the max at or above the min.
		if(mrMaxDamageBonus < mrMinDamageBonus)
		{
			mrMaxDamageBonus = mrMinDamageBonus+1;
		}

		ConfigureAffixes();
	}
	
	
	
	public AmmoClip()
	{
		miLvl = -1;
	}
	
	
    public void ConfigureAffixes()
    {
        // Each check overwrites the previous one, so the highest threshold exceeded wins; 20
        // rounds gives "Medium".
        mPrefix = "Minuscule";
        if (mnAmmoPerClip > 4)
            mPrefix = "Tiny";
        if (mnAmmoPerClip > 8)
            mPrefix = "Small";
        if (mnAmmoPerClip > 16)
            mPrefix = "Medium";
        if (mnAmmoPerClip > 32)
            mPrefix = "Regular";
        if (mnAmmoPerClip > 64)
            mPrefix = "Large";
        if (mnAmmoPerClip > 128)
            mPrefix = "Huge";
        if (mnAmmoPerClip > 256)
            mPrefix = "Giant";
        if (mnAmmoPerClip > 512)
            mPrefix = "Enormous";


        mSuffix = "Sluggishness";
        if (mrChargeRate > 0.25f)
            mSuffix = "Rapidity";
        if (mrChargeRate > 0.5f)
            mSuffix = "Alacrity";
        if (mrChargeRate > 1.0f)
            mSuffix = "Expedition";
        if (mrChargeRate > 1.5f)
            mSuffix = "Hastiness";
        if (mrChargeRate > 2.0f)
            mSuffix = "Celerity";
        if (mrChargeRate > 2.5f)
            mSuffix = "Patience";
        if (mrChargeRate > 3.0f)
            mSuffix = "Sluggishness";
        if (mrChargeRate > 3.5f)
            mSuffix = "Languidity";

        mName = mPrefix + " battery of " + mSuffix;
    }
	
	
	internal void SaveToStream(System.IO.BinaryWriter lWriter)
	{
		lWriter.Write((int)meType);
		lWriter.Write(mnAmmoPerClip);
		lWriter.Write(mrChargeRate);
		lWriter.Write((int)meQuality);
		lWriter.Write(mrMinDamageBonus);
		lWriter.Write(mrMaxDamageBonus);
        lWriter.Write((int)miLvl);
	}
	

	internal void LoadFromStream(System.IO.BinaryReader lReader)
	{
		meType = (eType)lReader.ReadInt32();
		mnAmmoPerClip = lReader.ReadInt32();
		mrChargeRate = lReader.ReadSingle();
		meQuality = (eQuality)lReader.ReadInt32();
		mrMinDamageBonus = lReader.ReadSingle();
		mrMaxDamageBonus = lReader.ReadSingle();
        miLvl = (int)lReader.ReadInt32();
		ConfigureAffixes();
	}
	
	
	 internal string GetName()
    {
        string lsName = mPrefix+" Clip of " + mSuffix;
		return lsName;
    }
	
}
