/*
 * Rolls a weapon firing mechanism's firing rate and damage bonus range from a level and a quality,
 * then names it after an animal chosen by how fast it fires. SetAffixes builds mName and a suffix
 * prefixed with "The ". It runs after construction, after SetFireRate and after loading.
 * SetFireRate also asks the owning weapon to recompute its stats, so it needs mWeapon, which only
 * the leveled constructor assigns.
 */
using UnityEngine;
using System.IO;

public class FiringMech
{
    public enum eFiringType
    {
		eSingleShot,
		eSemiAuto,
		eFullyAuto
	}

	public float mrFiringRate;
	public int miLvl;
	public eFiringType meFiringType;
	public eQuality meQuality;
	public float mrMinDamageBonus;
	public float mrMaxDamageBonus;
	Weapon mWeapon;
	public string mnSuffix;
	public string mName;

    public FiringMech(int iLvl, Weapon lOwner, eQuality leQuality)
	{
		iLvl += (int)leQuality;
		miLvl = iLvl;
		mWeapon = lOwner;
		meQuality = leQuality;
		
		// The bounds fall as the level rises, are floored at 10 and 20, and are then divided by
		// 100. Example: level 20 gives 600 and 640, so a value between 6.0 and 6.4.
		int minVal = 700 - iLvl * 5;
		int maxVal = 700 - iLvl * 3;
		
		if(minVal < 10)
			minVal = 10;
			
		if(maxVal < 20)
			maxVal = 20;
		
		mrFiringRate = (int)(mWeapon.mRand.Next(minVal,maxVal));
		mrFiringRate /= 100;


		minVal = iLvl;
		maxVal = iLvl * 2;
		mrMinDamageBonus = (int)(lOwner.mRand.Next(minVal, maxVal));
		

		minVal = iLvl;
		maxVal = iLvl * 2;
		mrMaxDamageBonus = (int)(lOwner.mRand.Next(minVal, maxVal));
		
		if(mrMaxDamageBonus < mrMinDamageBonus)
		{
			mrMaxDamageBonus = mrMinDamageBonus+1;
		}
		
		SetAffixes();
	}
	
	
	public FiringMech()
	{
		miLvl = -1;
	}

    public void SetFireRate(float lrRate)
    {
        mrFiringRate = lrRate;
		
		SetAffixes();
		
		mWeapon.CalculateFinalStats();
    }
	
	public void SetAffixes()
	{
		// The ladder uses the reciprocal of mrFiringRate, and the last threshold passed wins.
		// Example: 6.0 gives about 0.17, which is below 4, so "Snail"; 0.1 gives 10, so "Whippet".
		float lrRate = (1/mrFiringRate);
		 mnSuffix = "Cheetah";
        if (lrRate < 32)
            mnSuffix = "Gazelle";
        if (lrRate < 26)
            mnSuffix = "Horse";
        if (lrRate < 20)
            mnSuffix = "Coyote";
        if (lrRate < 16)
            mnSuffix = "Whippet";
        if (lrRate < 10)
            mnSuffix = "Hamster";
        if (lrRate < 8)
            mnSuffix = "Sloth";
        if (lrRate < 6)
            mnSuffix = "Tortoise";
        if (lrRate < 4)
            mnSuffix = "Snail";
		
        // mName is built before "The " is added, so it reads "of the X" while mnSuffix and GetName
        // use "The X".
        mName = "Firing Mech of the " + mnSuffix;
		mnSuffix = "The " + mnSuffix;
	}
	
	internal void SaveToStream(System.IO.BinaryWriter lWriter)
	{
		lWriter.Write(mrFiringRate);
		lWriter.Write((int)miLvl);
		lWriter.Write((int)meFiringType);
		lWriter.Write((int)meQuality);
		lWriter.Write(mrMinDamageBonus);
		lWriter.Write(mrMaxDamageBonus);
	}
	

	internal void LoadFromStream(System.IO.BinaryReader lReader)
	{
		mrFiringRate = lReader.ReadSingle();
		miLvl = 	lReader.ReadInt32();
		meFiringType = (eFiringType)	lReader.ReadInt32();
		meQuality = 	(eQuality)lReader.ReadInt32();
		mrMinDamageBonus = 	lReader.ReadSingle();
		mrMaxDamageBonus = 	lReader.ReadSingle();
		
		SetAffixes();
		
	}
	
	
    public string GetName()
    {
        string lsName = "Full-Auto Firing Mech of " + mnSuffix;
        return lsName;
    }

}
