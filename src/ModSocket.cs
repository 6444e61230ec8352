/*
 * Rolls a weapon mod socket's type from its level plus a random roll, or marks the socket locked,
 * and saves its type, multiplier and quality.
 */
using UnityEngine;
using System.IO;

public class ModSocket
{
    public enum eType
    {
		eEmpty,
		eLocked,
		eFlashLight,
		eFasterReload,
		eFasterBullets,
		eLargerClip,
		ePlayerImprovedSolarCollectionRate,
		ePlayerImprovedPowerMax,
		eExplosiveRounds,
		eBulletRichochets,
		eExtraBullet,
        eEMPCharge
	}
	
	public eQuality meQuality;
	public int iLvl;
	Weapon weapon;
	public eType meType;
	public float mrMultiplier;

	public ModSocket()
	{
		iLvl = -1;
		meType = eType.eLocked;
	}
	
    public ModSocket(int iLvl, Weapon weapon, eQuality leQuality)
	{
		this.iLvl = iLvl;
		this.weapon = weapon;
		
		if(iLvl < 0)
		{
			meType = eType.eLocked;
			return;
		}
		meQuality = leQuality;
		
		// A roll from Next(100) plus the level picks the type. Example: roll 5 at level 0 gives
		// eEMPCharge with multiplier 10, and roll 60 at level 50 gives 110 and eExtraBullet.
		// Quality does not raise the level here.
		int lnVal = weapon.mRand.Next(100);
		
		lnVal += iLvl;
		
		if(lnVal < 10)
		{
			meType = eType.eEMPCharge;
			mrMultiplier = 10;
		}
		else
		if(lnVal < 50)
		{
			meType = eType.eExtraBullet;
			mrMultiplier = 1;
		}
		else
		if(lnVal < 100)
		{
			meType = eType.eBulletRichochets;
			mrMultiplier = 1;
		}
		else
		{
			meType = eType.eExtraBullet;
			mrMultiplier = 1;
		}
		
    }
	
    internal void SaveToStream(System.IO.BinaryWriter lWriter)
	{
		// iLvl is not written, so a loaded socket keeps the level its constructor set.
		lWriter.Write((int)meType);
		lWriter.Write(mrMultiplier);
		lWriter.Write((int)meQuality);
	}
	
	internal void LoadFromStream(System.IO.BinaryReader lReader)
	{
		meType = (eType)lReader.ReadInt32();
		mrMultiplier = lReader.ReadSingle();
		meQuality = (eQuality)lReader.ReadInt32();
	}
}
