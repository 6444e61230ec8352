/*
 * Rolls a gun barrel's bullet speed, effective range and damage bonus range from a level and a
 * quality using the owning weapon's random source, then names the barrel from its speed and range.
 * SetAffixes rebuilds the prefix, the suffix and mName. It runs after the constructor, after
 * SetBulletSpeed and after LoadFromStream, because names are not saved. SaveToStream and
 * LoadFromStream must keep their seven fields in matching order.
 */
using System;
using UnityEngine;
using System.IO;


public class Barrel
{
	public int miLvl;
	Weapon weapon;
	public float mrEffectiveRange;
	public float mrBulletSpeed;
	public bool mbAffectedByGravity;
	public float mrMinDamageBonus;
	public float mrMaxDamageBonus;
	public string mnPrefix;
	public string mnSuffix;
	public eQuality meQuality;
	public string mName;
	
	
	public Barrel(int iLvl, Weapon lOwner, eQuality leQuality)
	{
		iLvl += (int)leQuality;
		meQuality = leQuality;
		
		miLvl = iLvl;
		weapon = lOwner;
		
		// The speed bounds grow with level, are capped at 640 and 560, and are then divided by 10.
		// Example: level 10 gives 95 and 125, so a speed between 9.5 and 12.5.
		int minVal = 1 * iLvl + (int)(85);
		int maxVal= 2*iLvl + (int)(105);
	
		if(maxVal > 640)
		{
			maxVal = 640;
		}
		
		if(minVal > 560)
		{
			minVal = 560;
		}
		
		mrBulletSpeed = (int)lOwner.mRand.Next(minVal,maxVal);
		mrBulletSpeed /= 10;

		
		// Integer division makes the range bounds grow only every 8 or 4 levels. Example: level 10
		// gives 1 and 2, which the floors raise to 4 and 5.
		minVal = iLvl / 8;
		maxVal = iLvl / 4;
		
		if(minVal < 4)
			minVal = 4;
			
		if(maxVal < 5)
			maxVal = 5;

		
		mrEffectiveRange = lOwner.mRand.Next(minVal,maxVal);
		
		minVal = iLvl;
		maxVal = iLvl * 2;
		mrMinDamageBonus = (int)(lOwner.mRand.Next(minVal, maxVal));
		
		minVal = iLvl;
		maxVal = iLvl * 2;
		mrMaxDamageBonus = (int)(lOwner.mRand.Next(minVal, maxVal));
		
		// This keeps the max bonus at or above the min, since both come from the same roll range.
		if(mrMaxDamageBonus < mrMinDamageBonus)
		{
			mrMaxDamageBonus = mrMinDamageBonus+1;
		}
		
		SetAffixes();
	}
	
	
	
	public Barrel()
	{
		miLvl = -1;
	}
	
	
	public void SetAffixes()
	{
		// The last threshold exceeded wins: speed 11 gives "Inert" and speed 25 gives "Balanced".
		mnPrefix = "Slow";
		if(mrBulletSpeed > 8)
			mnPrefix 	="Crawling";
		if(mrBulletSpeed > 10)
			mnPrefix 	="Inert";
		if(mrBulletSpeed > 12)
			mnPrefix 	="Torpid";
		if(mrBulletSpeed > 14)
			mnPrefix 	= "Sluggish";
		if(mrBulletSpeed > 16)
			mnPrefix 	="Plodding";
		if(mrBulletSpeed > 20)
			mnPrefix 	="Slow";
		if(mrBulletSpeed > 24)
			mnPrefix 	="Balanced";
		if(mrBulletSpeed > 30)
			mnPrefix 	="Quick";
		if(mrBulletSpeed > 35)
			mnPrefix 	="Hasty";
		if(mrBulletSpeed > 40)
			mnPrefix 	="Supersonic";
		if(mrBulletSpeed > 48)
			mnPrefix 	="Hypersonic";
		if(mrBulletSpeed > 64)
			mnPrefix 	="Ultrasonic";
		
		mnSuffix = "Nearness";
		if(mrEffectiveRange > 5)
			mnSuffix = "Myopia";
		if(mrEffectiveRange > 10)
			mnSuffix = "Proximity";
		if(mrEffectiveRange > 10)
			mnSuffix = "Concurrency";
		if(mrEffectiveRange > 20)
			mnSuffix = "Juxtaposition";
		if(mrEffectiveRange > 30)
			mnSuffix = "Propinquity";                           
		if(mrEffectiveRange > 40)
			mnSuffix = "Farsight";
		if(mrEffectiveRange > 50)
			mnSuffix = "Length";
		if(mrEffectiveRange > 60)
			mnSuffix = "Bounds";
		if(mrEffectiveRange > 70)
			mnSuffix = "Aloofness";
		if(mrEffectiveRange > 80)
			mnSuffix = "Range";
		
		mName = mnPrefix+" barrel of "+mnSuffix;
		
	}
	
	internal void SetBulletSpeed(float lrSpeed)
	{
		mrBulletSpeed = lrSpeed;
		
		SetAffixes();
	}
	
	internal void SaveToStream(System.IO.BinaryWriter lWriter)
	{
		lWriter.Write(mrEffectiveRange);
		lWriter.Write(mrBulletSpeed);
		// The constructor does not set mbAffectedByGravity, so whatever value the field holds is
		// written.
		lWriter.Write(mbAffectedByGravity);
		lWriter.Write(mrMinDamageBonus);
		lWriter.Write(mrMaxDamageBonus);
		lWriter.Write((int)meQuality);
        lWriter.Write((int)miLvl);
	}
	

	internal void LoadFromStream(System.IO.BinaryReader lReader)
	{
		mrEffectiveRange = lReader.ReadSingle();
		mrBulletSpeed = lReader.ReadSingle();
		mbAffectedByGravity = 	lReader.ReadBoolean();
		mrMinDamageBonus = lReader.ReadSingle();
		mrMaxDamageBonus = lReader.ReadSingle();
		meQuality = (eQuality)lReader.ReadInt32();
        miLvl = (int)lReader.ReadInt32();
		
		SetAffixes();
	}
	
	
	 internal string GetName()
    {
        string lsName = mnPrefix+" Barrel of " + mnSuffix;
		return lsName;
    }

}
