using System;
using System.IO;
using UnityEngine;
using System.Reflection;
using Ionic.Zip;

public class Stock 
{
	public float mrRecoilSupression;
	public float mrRecoilReduction;
	public float mrMinDamageBonus;
	public float mrMaxDamageBonus;
	public eQuality meQuality;
	public int miLvl;

	public string mnPrefix;
	public string mnSuffix;
	public string mName;


	public Stock(int iLvl, Weapon lOwner, eQuality leQuality)
	{
		// Quality is added to the level as an int, so a higher-quality stock rolls every stat as
		// if it were a higher-level part. Normal gets no boost only if its enum value is 0.
		iLvl += (int)leQuality;

		this.meQuality = leQuality;
		this.miLvl = iLvl;

		int lnMin2 = iLvl * 50;
		int lnMax2 = iLvl * 75;


		if(lnMax2 < lnMin2)
			lnMax2 = lnMin2 + 1;

		// System.Random.Next excludes the upper bound, so at level 2 the roll is 100..149, giving
		// a reduction of 1.00 to 1.49.
		mrRecoilReduction = ((float)lOwner.mRand.Next(lnMin2, lnMax2) / 100f);

		
		int lnMin = (iLvl * 50) + 5;
		int lnMax = (iLvl * 75) + 5;


		if(lnMax < lnMin)
			lnMax = lnMin + 1;

		// The +5 makes suppression 0.05 above reduction for the same roll range. At level 2 the
		// range is 105..154, giving 1.05 to 1.54.
		mrRecoilSupression = ((float)lOwner.mRand.Next(lnMin, lnMax) / 100);
		
		int lnMin3 = iLvl;
		int lnMax3 = iLvl * 2;

		// Next(lvl, lvl*2) excludes lvl*2, so level 4 gives a bonus of 4 to 7. Level 0 gives
		// Next(0,0), which returns 0.
		mrMinDamageBonus = lOwner.mRand.Next(lnMin3, lnMax3);
		
		int lnMin4 = iLvl;
		int lnMax4 = iLvl * 2;

		mrMaxDamageBonus = lOwner.mRand.Next(lnMin4, lnMax4);

		// This only triggers when both rolls are equal and the upper bound was collapsed. The +1
		// keeps max strictly above min so GetDamage has a non-empty range.
		if(mrMaxDamageBonus < mrMinDamageBonus)
		{
			mrMaxDamageBonus = mrMinDamageBonus + 1;
		}
	
		SetAffixes();


	}

	
	/// <summary>
	/// A level of -1 marks a stock that has not been rolled or loaded yet. CalculateFinalStats
	/// throws if it still sees -1.
	/// </summary>
	public Stock()
	{
		miLvl = -1;
	}


	/// <summary>
	/// The thresholds are checked in rising order and each later match overwrites the earlier one,
	/// so the highest threshold passed wins. Any reordering changes the names.
	/// </summary>
	public void SetAffixes()
	{
		mnPrefix = "Undamped";
		mnSuffix = "Vibration";

		if(mrRecoilSupression > 5)
			mnPrefix = "Undamped";

		if(mrRecoilSupression > 8)
			mnPrefix = "Impeded";

		if(mrRecoilSupression > 12)
			mnPrefix = "Inhibiting";

		if(mrRecoilSupression > 15)
			mnPrefix = "Damped";

		if(mrRecoilSupression > 18)
			mnPrefix = "Absorbing";

		if(mrRecoilSupression > 20)
			mnPrefix = "Interdicting";


		if(mrRecoilReduction > 00.25f)
			mnSuffix = "Vibration";

		if(mrRecoilReduction > 0.5f)
			mnSuffix = "Wobbliness";

		if(mrRecoilReduction > 1.0f)
			mnSuffix = "Balance";

		if(mrRecoilReduction > 1.5f)
			mnSuffix = "Steadiess";

		if(mrRecoilReduction > 2.5f)
			mnSuffix = "Solidness";

		if(mrRecoilReduction > 3.5f)
			mnSuffix = "Fixation";

		
		mName = mnPrefix + " Stock of " + mnSuffix;

	}


	internal void SaveToStream(BinaryWriter lWriter)
	{
	lWriter.Write(mrRecoilSupression);
	lWriter.Write(mrRecoilReduction);
	lWriter.Write(mrMinDamageBonus);
	lWriter.Write(mrMaxDamageBonus);
	lWriter.Write((int)meQuality);
	lWriter.Write(miLvl);
	}


	/// <summary>
	/// Fields are read in exactly the order SaveToStream writes them. Both methods must change
	/// together or every later part in the weapon stream is misread.
	/// </summary>
	internal void LoadFromStream(BinaryReader lReader)
	{
		this.mrRecoilSupression = lReader.ReadSingle();
		this.mrRecoilReduction = lReader.ReadSingle();
		this.mrMinDamageBonus = lReader.ReadSingle();
		this.mrMaxDamageBonus = lReader.ReadSingle();
		this.meQuality = (eQuality)lReader.ReadInt32();
		this.miLvl = lReader.ReadInt32();

		// Affixes are never stored, so they are rebuilt from the loaded stats.
		SetAffixes();
	}


	internal string GetName()
	{
		return mnPrefix + " Stock of " + mnSuffix;
	}

	
}


public class Weapon 
{

	/// <summary>
	/// Values from eNone up to, but not including, eNumEffects are the ones rolled randomly.
	/// eElectric sits after the count, so the random roll never picks it.
	/// </summary>
	public enum eGraphicsEffects : int
	{
		eNone = 0,
		eSparkles,
		eTrails,
		eSwirls,
		eFireSmoke,
		eTracerSmoke,
		eRailRings,
		eNumEffects,
		eElectric
	}

	//These are the classes that will make up our 5 panels that comprise the parts of the final weapon
	public eGraphicsEffects meGraphicEffects;

	public System.Random mRand;
	public Stock mStock;
	public Barrel mBarrel;
	public AmmoClip mClip;
	public Scope mScope;
	public FiringMech mFiringMech;

	public int mniLvL;
	public float mrDPS;
	public float mrDPM;
	public int 	mrSnapshotDamage;
	public float mrTotalMaxDamage;
	public float mrTotalMinDamage;
	public int mnMetalValue;
	public string mName;
	public string mGunType;
	public static int MAX_MOD_SOCKETS = 8;

	private int mnNumModSockets;

	public ModSocket[] maSockets;
	public int mnNumBullets;
	public int mnBounces;
	public Color mBulletGlowColour;
	private int mnModXGap = 82;
	private int mnModYGap = 68;
	public eQuality meQuality;
	public float mrEMPChance;


	//This is the current amount of ammo the gun has in this clip. When the weapon is created,
	//this will be set to full
	public int mnCurrentAmmo;

	//After all the mods have been applied, included extra bullets, the cumulative impact
	//on power usage per second when continuously firing. This is used by the HUD power meter
	//to determine how big the blue bar is for each firing rate
	private float mrFullFireRatePowerUsage;
	public int mnBonusCritChance;
	public int mnCritChance;

	//This is used by various graphics effects to make the weapon glow differently. 
	public static Color Poor = new Color(0.5f,0.5f,0.5f);
	public static Color Common = new Color(1,1,1f);
	public static Color Uncommon = new Color(0.05f,1,.05f);
	public static Color Rare = new Color(0,0.15f,1f);
	public static Color Epic = new Color(0.5f,0.15f,1f);
	public static Color Legendary = new Color(1,0.5f,0.1f);
	public static Color Artifact = new Color(0.15f,1,1f);

	public float mrBloomSize;
	private float mrTimeSinceShoot;
	public bool mbTextureDirty;

	public Weapon()
	{
		mniLvL = -1;
	}


	/// <summary>
	/// The same seed and level always rebuild the same weapon, because every part, socket and name
	/// roll draws from this one generator in a fixed order.
	/// </summary>
	public Weapon(int iLvl, int lnSeed)
	{
		mRand = new System.Random (lnSeed);
		iLvl = CreateNewWeapon(iLvl);
	}

	//This Constructor will fire up a new Weapon object based on an iLvl (Item Level).
	//Higher the iLvl, the better the weapon, which ranges from a wooden pistol, to a
	//Gold Rocket Launcher. There is a great scope for creating new combinations of stats
	public Weapon(int iLvl)
	{
		//Generate a new random seed here
		Debug.Log ("Generating a weapon with an iLvl of " + iLvl);
		mRand = new System.Random ();

		iLvl = CreateNewWeapon(iLvl);
	}

	/// <summary>
	/// Parts are built in a fixed order: stock, barrel, clip, scope, firing mech. Each GetQuality
	/// call and each part's rolls consume the shared generator. Reordering them changes every
	/// weapon a given seed produces.
	/// </summary>
	private int CreateNewWeapon(int iLvl)
	{
		//The weapon is created from five different sub-sections. 
		//Stock, Barrel, Firing Mech, Lens, and Ammo
		//These are important because each one can have a distinctively different shape, texture
		//and bump map. This means we can mix and match parts to get a really awesome varitey
		//of weapon combinations, without the need for hugely long content creation times
		mStock = new Stock (iLvl,this,GetQuality());
		mBarrel = new Barrel (iLvl,this,GetQuality());
		mClip = new AmmoClip (iLvl,this,GetQuality());
		mScope = new Scope (iLvl,this,GetQuality());
		mFiringMech = new FiringMech (iLvl,this,GetQuality());



		mniLvL = iLvl;

		
		//Take the iLvl, divide it by 25. The result can be between 1 - 4
		//Use the iLvl again, and divide it by 10. The result can be between 1-10.
		int lnMin = iLvl / 25;
		// With integer division, level 30 gives min 1 and max 3. The socket count is then 1 or 2,
		// because Next excludes the upper bound.
		int lnMax = iLvl / 10;

		if(lnMax > MAX_MOD_SOCKETS)
			lnMax = MAX_MOD_SOCKETS;

		// Low levels such as 20 give min 0 and max 2. Once the cap of 8 pulls max below min, the
		// count falls back to the cap without a roll.
		if(lnMin > lnMax)
			mnNumModSockets = lnMax;
		else
			mnNumModSockets = mRand.Next (lnMin,lnMax);


		
		//Create the mod sockets
		maSockets = new ModSocket[MAX_MOD_SOCKETS];

		// All eight sockets are always allocated, even ones beyond the rolled count. The stat loop
		// and serialization depend on a full array.
		for(int i = 0;i < MAX_MOD_SOCKETS;++i)
		{
			int llvl = iLvl;

			// Once i passes the socket count, iLvl itself, not llvl, is set to -1 and stays -1 for
			// every later socket. It is also the value this method returns.
			if(i > mnNumModSockets)
				iLvl = -1;

			maSockets[i] = new ModSocket (iLvl,this,eQuality.Normal);
		}

		CalculateFinalStats ();


		return iLvl;
	}


	private eQuality GetQuality()
	{
		// Next(1001) yields 0..1000, so only a roll of 1000 is Unique.
		// Roughly 65% of rolls are Normal, 20% Uncommon, 10% Rare, 4.5% Epic and 0.4% Legendary.
		int lnWeight = mRand.Next (1001);

		eQuality leQuality = eQuality.Normal;

		if(lnWeight > 650)
			leQuality = eQuality.Uncommon;

		if(lnWeight > 850)
			leQuality = eQuality.Rare;

		if(lnWeight > 950)
			leQuality = eQuality.Epic;

		if(lnWeight > 995)
			leQuality = eQuality.Legendary;

		if(lnWeight > 999)
			leQuality = eQuality.Unique;

		return leQuality;

	}

	public Color  GetColourFromQuality(eQuality lQuality)
	{
		// Any quality not listed here falls through to red.
		if(lQuality == eQuality.Poor)
			return Poor;

		if(lQuality == eQuality.Normal)
			return Common;

		if(lQuality == eQuality.Uncommon)
			return Uncommon;

		if(lQuality == eQuality.Rare)
			return Rare;

		if(lQuality == eQuality.Epic)
			return Epic;

		if(lQuality == eQuality.Legendary)
			return Legendary;

		if(lQuality == eQuality.Unique)
			return Artifact;

		return Color.red;
	}



	//Now that we have the sub sections of damage, firing rate, and ammo types,
	//we can work out the final weapon stats for effective DPS
	[System.Reflection.Obfuscation(Feature="renaming")]
	public void CalculateFinalStats()
	{
		//The barrel controls affects and prefixes are generated (like Dark Annihilator, Ionic Disc)
		//The scope is what types of bullet wall hit effects are present
		//The stock controls notation and prefixes too
		//The ammo for stuff for your HUD
		//The Firing Mech is what drives the fire rate and prefixes

		int anTinyBoost = 0;

		// Parts built with their parameterless constructor keep a level of -1 until they are
		// loaded or rolled. These checks stop stats being calculated from unset parts.
		if(mClip.miLvl == -1)
			throw new Exception("Error, Clip wasn't configured after load");

		if(mBarrel.miLvl == -1)
			throw new Exception("Error, Barrel wasn't configured after load");

		if(mScope.miLvl == -1)
			throw new Exception("Error, Scope wasn't configured after load");

		if(mStock.miLvl == -1)
			throw new Exception("Error, Stock wasn't configured after load");

		if(mFiringMech.miLvl == -1)
			throw new Exception("Error, Firing Mech wasn't configured after load");


		//Let's work out our iLvl. We know what levels this thing was made with, so work 
		//out an average between the five
		mniLvL = 0;

		mniLvL += mClip.miLvl;
		mniLvL += mBarrel.miLvl;
		mniLvL += mScope.miLvl;
		mniLvL += mStock.miLvl;
		mniLvL += mFiringMech.miLvl;

		// Integer average of the five part levels. Levels 10, 11, 11, 12 and 12 sum to 56, which
		// gives 11.
		mniLvL /= 5;



		// The weapon's quality is the lowest quality among its parts. It starts at the top value
		// so that any part can lower it.
		meQuality = eQuality.Unique;

		if(mClip.meQuality < meQuality)
			meQuality = mClip.meQuality;

		if(mBarrel.meQuality < meQuality)
			meQuality = mBarrel.meQuality;

		if(mScope.meQuality < meQuality)
			meQuality = mScope.meQuality;

		if(mStock.meQuality < meQuality)
			meQuality = mStock.meQuality;

		if(mFiringMech.meQuality < meQuality)
			meQuality = mFiringMech.meQuality;
		

		//Work out the total damage of the gun. By default they're always 0
		mrTotalMinDamage = 0;
		mrTotalMaxDamage = 0;

		mrTotalMinDamage += mScope.mrMinDamageBonus;
		mrTotalMinDamage += mStock.mrMinDamageBonus;
		mrTotalMinDamage += mClip.mrMinDamageBonus;
		mrTotalMinDamage += mBarrel.mrMinDamageBonus;
		mrTotalMinDamage += mFiringMech.mrMinDamageBonus;
		
		mrTotalMaxDamage += mScope.mrMaxDamageBonus;
		mrTotalMaxDamage += mStock.mrMaxDamageBonus;
		mrTotalMaxDamage += mClip.mrMaxDamageBonus;
		mrTotalMaxDamage += mBarrel.mrMaxDamageBonus;
		mrTotalMaxDamage += mFiringMech.mrMaxDamageBonus;


		//But now let's apply some more stats from the mod sockets
		//Such as -
		//Double-bullets
		//Richochet Bullets
		//Electricity charges, where a bullet hit generates an EMP round to nearby units
		UnityEngine.Debug.Log( "Weapon Final damage now " + mrTotalMaxDamage.ToString("F2") ); 

		// The floors keep damage, fire rate and clip size positive before they are used as
		// multipliers and divisors below.
		if(mrTotalMinDamage <= 0)
			mrTotalMinDamage = 1;

		if(mrTotalMaxDamage <= 0)
			mrTotalMaxDamage = 2;

		if(mFiringMech.mrFiringRate <= 0)
			mFiringMech.mrFiringRate = 1;

		if(mClip.mnAmmoPerClip <= 0)
			mClip.mnAmmoPerClip = 1;

		mnNumBullets = 1;
		mnBounces = 0;
		mrEMPChance = 0;

		// Bullet, bounce and EMP values are reset before this loop, so repeated calls do not stack
		// mod bonuses.
		for(int i = 0;i < MAX_MOD_SOCKETS;++i)
		{
			if(maSockets[i].meType == ModSocket.eType.eExtraBullet)
				mnNumBullets += (int)maSockets[i].mrMultiplier;

			if(maSockets[i].meType == ModSocket.eType.eBulletRichochets)
				mnBounces += (int)maSockets[i].mrMultiplier;

			if(maSockets[i].meType == ModSocket.eType.eEMPCharge)
				mrEMPChance += (int)maSockets[i].mrMultiplier;
		}

		//Now work out the fire rate and damage
		mrTotalMinDamage *= mnNumBullets;
		mrTotalMaxDamage *= mnNumBullets;

		float lrAverageDamage = (mrTotalMinDamage + mrTotalMaxDamage) / 2;
		// The firing rate is used as a divisor, so a larger mrFiringRate lowers DPS. Average
		// damage 30 at rate 2 gives a DPS of 15.
		mrDPS =  lrAverageDamage / mFiringMech.mrFiringRate;


		//Next, work out the /effective/ DPS. Effective dps takes into account the clip size
		//and the reload time, and measures over a full minute.
		float lrShotsPerClip = mClip.mnAmmoPerClip * mFiringMech.mrFiringRate / mnNumBullets;
		float lrSecondsPerClip = (lrShotsPerClip + mClip.mrChargeRate);
		float lrShotsPerMinute = 60 / lrSecondsPerClip;
		float lrDamagePerClip = lrAverageDamage * mClip.mnAmmoPerClip;
		mrDPM = lrDamagePerClip * lrShotsPerMinute;


		//Calculate the snapshot damage - which is mrDPM / 60 FPS
		mrSnapshotDamage = (int)mrDPM / 60;


		//Ok, now we have the dps and damage figures for the weapon
		//It's time to work out a name, which we do based off the ricochet (if there is any)
		//then the lens, then the affixes on the barrel and firing mech. 
		//Make a maximum of three combinations, to keep weapons easy to remember

		mName = string.Empty;

		//If it bounces, then name it based off that
		if(mnBounces > 0 && anTinyBoost == 0 && mRand.Next (100) < 25*mnBounces)
		{
			if(mnBounces == 0)
				mName += "Ricocheting ";

			if(mnBounces == 1)
				mName += "Flubbing ";

			if(mnBounces == 2)
				mName += "Bouncy ";

			if(mnBounces >= 3)
				mName += "Crazy-ass ";

			anTinyBoost ++;

		}


		// The chance is 2% per EMP point, so 50 or more points always produce a prefix.
		if(mrEMPChance > 0 && anTinyBoost == 0 && mRand.Next (100) < 2*mrEMPChance)
		{
			//We have an electrical charge!
			if(mrEMPChance <= 10)
				mName += "Tingling ";

			else if(mrEMPChance <= 20)
				mName += "Electrifying ";

			else if(mrEMPChance <= 30)
				mName += "Shocking ";

			if(mrEMPChance >  30)
				mName += "Electrocuting ";

			anTinyBoost ++;
		}



		//Now check the lens for a prefix - note, we only ever add three, just to be safe
		if(mRand.Next (100) < 25 )
		{
			mName += mBarrel.mnPrefix + " ";
			anTinyBoost ++;
		}


		if(mRand.Next (100) < 25 )
		{
			mName += mScope.mnPrefix + " ";
			anTinyBoost ++;
		}


		if(mRand.Next (100) < 25 )
		{
			mName += mStock.mnPrefix + " ";
			anTinyBoost ++;
		}

		//We didnt get a prefix, ok, force the first one
		if(anTinyBoost == 0)
			mName += mBarrel.mnPrefix + " ";

		// The counter is reused for the suffix, so at most one of the three suffix rolls can add
		// text.
		anTinyBoost = 0;
		//Right, we can finish with the gun type now
		mGunType = "Pistol";

		//Basic item level enough for a Blaster!
		if(mrEMPChance > 0)
			mGunType = "Blaster";

		//Push it through the roof for a Sniper rifle
		if(mScope.miLvl > mniLvL)
			mGunType = "Sniper Rifle";

		//Stock up for an assault rifle
		if(mStock.miLvl > mniLvL)
			mGunType = "Assault Rifle";

		//I'm afraid clips are for SMGs
		if(mClip.miLvl > mniLvL)
			mGunType = "SMG";

		//Now make it a cannon!
		if(mBarrel.miLvl > mniLvL)
			mGunType = "Cannon";

		//Yes, if firing mech is really high, it's a minigun
		if(mFiringMech.miLvl > mniLvL)
			mGunType = "Minigun";


		mName += mGunType + " of ";

		//Now confclude with an affix, based off the barrel, the stock, or the firing mech
		if(anTinyBoost == 0 && mRand.Next (100) < 25 )
		{
			mName += mBarrel.mnSuffix + " ";
			anTinyBoost ++;
		}

	
		if(anTinyBoost == 0 && mRand.Next (100) < 25 )
		{
			mName += mStock.mnSuffix + " ";
			anTinyBoost ++;
		}
	
		if(anTinyBoost == 0 && mRand.Next (100) < 25 )
		{
			mName += mFiringMech.mnSuffix + " ";
			anTinyBoost ++;
		}

		if(anTinyBoost == 0)
			mName += mBarrel.mnSuffix;

		
		//Right, just get a random colour for the bullet glow, so
		//It looks like a gun is ready to fire for you. Make it pretty dim
		//so it doesnt distract from the main guns
		mBulletGlowColour = new Color( (float)(mRand.NextDouble()),(float)(mRand.NextDouble()),(float)(mRand.NextDouble()),0.1f);



		// The upper bound excludes eNumEffects, so only eNone through eRailRings can be assigned.
		int lnRand = mRand.Next (0, (int)eGraphicsEffects.eNumEffects);

		meGraphicEffects = (eGraphicsEffects)lnRand;

		

		// These checks reject negative, huge, NaN or infinite damage figures so bad weapons fail
		// here rather than later in the HUD or combat.
		if(mrDPS < 0)
			throw new Exception("Error finalising weapon");

		if(mrDPM < 0)
			throw new Exception("Error finalising weapon");
		
		if(mrDPS > 1024000000f)
			throw new Exception("Error finalising weapon");
		
		if(mrDPM > 1024000000f)
			throw new Exception("Error finalising weapon");

		if(float.IsNaN(mrDPS))
			throw new Exception("Error finalising weapon");

		if(float.IsNaN(mrDPM))
			throw new Exception("Error finalising weapon");

		if(float.IsInfinity (mrDPS))
			throw new Exception("Error finalising weapon");
		
		if(float.IsInfinity (mrDPM))
			throw new Exception("Error finalising weapon");


		//Calculate the metal value of the weapon. Depending on how good the parts were, 
		//the metal value goes up. For each item, the base item level is added. So a weapon that is 
		//city greys will have about 25 metal value. Just per weapon. *Not* per second. 

		mnMetalValue = 0;

		//Now, each part adds value based on its item level
		mnMetalValue += 1 + mClip.miLvl;
		mnMetalValue += 1 + mBarrel.miLvl;
		mnMetalValue += 1 + mScope.miLvl;
		mnMetalValue += 1 + mStock.miLvl;
		mnMetalValue += 1 + mFiringMech.miLvl;

		// Each part adds its level plus 1, and the total is doubled. Five level-2 parts give (3 ×
		// 5) × 2 = 30.
		mnMetalValue *= 2;


		//Crit values current
		mnCritChance = 20;
		mnBonusCritChance = 0;

	}


	[System.Reflection.Obfuscation(Feature="renaming")]
	public void GenerateDetailTexture()
	{

	}
	



	public void ReleaseDetailTexture()
	{


	}
	

	//GetDamage
	//Returns the damage of one shot, randomly between the min and max
	public int GetDamage()
	{
		// The upper bound is exclusive, so one is added to it to let mrTotalMaxDamage be rolled.
		int lnDamage = mRand.Next ((int)mrTotalMinDamage,(int)mrTotalMaxDamage + 1);
		return (lnDamage);

	}

	public void UpdateBloom()
	{
		//This is the amount added, scaled by the weapons bullet spread
		float size = 1f - ((float)mStock.mrRecoilSupression / 250);

		//For each shot, blob the weapon
		if(size > 0)
			mrBloomSize += size;

		//Tell the gun we've fired just now so it knows
		mrTimeSinceShoot = 0;
	}


	//This will reduce bloom from the weapon, occuring lots less 
	internal void Update (float lrStep)
	{
		//Update the time since we last fired the weapon
		 mrTimeSinceShoot += lrStep;

		// Bloom decays by 5% per call only after one second without firing, so it falls faster the
		// higher the frame rate.
		if(mrTimeSinceShoot > 1)
		{
			mrBloomSize *= 0.95f;
		}


		mrBloomSize -= (mStock.mrRecoilReduction / 5) * lrStep;

		// The bloom floor is the scope's minimum bloom divided by 10, so the steady shrink can
		// never take bloom below it.
		float lrMinBloom = mScope.mrMinBloom / 10;

		if(mrBloomSize < lrMinBloom)
			mrBloomSize = lrMinBloom;
	}


	public void SaveGunToFile(string lName)
	{

		Stream lStream = null;
		BinaryWriter lWriter = null;

		try
		{
			string lDataPath = Application.dataPath;
			string lSaveFile = lDataPath + "\\Weapon_" + lName + ".sav";

			lStream = File.Open (lSaveFile,FileMode.Create);
			lWriter = new BinaryWriter (lStream);


			SaveToStream(lWriter);

		}
		catch(System.Exception)
		{
			throw;
		}
		finally
		{
			if(lWriter !=  null)
				lWriter.Close ();

			if(lStream !=  null)
				lStream.Close ();
		}
	}

	public void LoadGunFromFile(string lName)
	{
		
		Stream lStream = null;
		BinaryReader lReader = null;
			
		try
		{
			string lDataPath = Application.dataPath;
			string lSaveFile = lDataPath + "\\Weapon_" + lName + ".sav";

			lStream = File.Open (lSaveFile,FileMode.Open);
			lReader = new BinaryReader (lStream);


			LoadFromStream(lReader);
		}
		catch(System.Exception)
		{
			throw;
		}
		finally
		{
			if(lReader !=  null)
				lReader.Close ();
			
			if(lStream !=  null)
				lStream.Close ();
		}
	}
	
	/// <summary>
	/// The part order barrel, stock, firing mech, scope, clip, followed by the eight sockets, is
	/// the file format. LoadFromStream must read in the same order.
	/// </summary>
	public void SaveToStream(BinaryWriter lWriter)
	{
		this.mBarrel.SaveToStream(lWriter);
		this.mStock.SaveToStream(lWriter);
		this.mFiringMech.SaveToStream(lWriter);
		this.mScope.SaveToStream(lWriter);
		this.mClip.SaveToStream(lWriter);

		for(int i = 0;i < MAX_MOD_SOCKETS;++i)
		{
			maSockets[i].SaveToStream(lWriter);
		}

		Debug.Log("Saved Weapon [" + this.mName + "] successfully!");
	}

	public void LoadFromStream(BinaryReader lReader)
	{
		mBarrel = new Barrel();
		mStock = new Stock();
		mFiringMech = new FiringMech();
		mScope = new Scope();
		mClip = new AmmoClip();

		this.mBarrel.LoadFromStream(lReader);
		this.mStock.LoadFromStream(lReader);
		this.mFiringMech.LoadFromStream(lReader);
		this.mScope.LoadFromStream(lReader);
		this.mClip.LoadFromStream(lReader);

		// The generator is reseeded from the summed min-damage bonuses, so a weapon loaded from
		// the same data rolls the same name, glow colour and effect again.
		float lnCreationSeed = 0;

		lnCreationSeed += mScope.mrMinDamageBonus;
		lnCreationSeed += mStock.mrMinDamageBonus;
		lnCreationSeed += mClip.mrMinDamageBonus;
		lnCreationSeed += mBarrel.mrMinDamageBonus;
		lnCreationSeed += mFiringMech.mrMinDamageBonus;

		mRand = new System.Random((int)lnCreationSeed);


		maSockets = new ModSocket[MAX_MOD_SOCKETS];
		
		for(int i = 0;i < MAX_MOD_SOCKETS;++i)
		{
			maSockets[i] = new ModSocket(-1,this,eQuality.Normal);
			maSockets[i].LoadFromStream(lReader);
		}

		CalculateFinalStats();

		// CalculateFinalStats recomputes the level as the average of the part levels, so this only
		// trips if that average comes out as exactly -1.
		if(this.mniLvL == -1)
			throw new Exception("error loading weapon off disk? level is -1?");

		Debug.Log("Loaded weapon [" + this.mName + "] from stream successfully");

	}
	
	
			
		//Go through a weapon, and make an exact clone
	public Weapon Copy()
	{
		//We don't know the seed for the current weapon, 
		//so we won't be able to copy it. But request it
		//to recalc itself anyway. We need to verify that both
		//weapons end up with the same properties at the end though
		Debug.Log( "About to copy weapon");
		UnityEngine.Debug.Log( "Final damage now " + mrTotalMaxDamage.ToString("F2") );

		Weapon lWeapon = new Weapon();

		lWeapon.mnNumModSockets = this.mnNumModSockets;
		// Copy uses an unseeded generator, so its name, glow and effect can differ from the
		// source. Only DPM is checked to match.
		lWeapon.mRand = new System.Random();


		lWeapon.mBarrel = new Barrel();
		lWeapon.mStock = new Stock();
		lWeapon.mFiringMech = new FiringMech();
		lWeapon.mScope = new Scope();
		lWeapon.mClip = new AmmoClip();

		lWeapon.maSockets = new ModSocket[MAX_MOD_SOCKETS];
		
		for(int i = 0;i < MAX_MOD_SOCKETS;++i)
		{
			lWeapon.maSockets[i] = new ModSocket();
			lWeapon.maSockets[i].meQuality = this.maSockets[i].meQuality;
			lWeapon.maSockets[i].meType = this.maSockets[i].meType;
			lWeapon.maSockets[i].mrMultiplier = this.maSockets[i].mrMultiplier;
			lWeapon.maSockets[i].iLvl = this.maSockets[i].iLvl;
			lWeapon.maSockets[i].meQuality = this.maSockets[i].meQuality;
		}

		lWeapon.mClip.miLvl = mClip.miLvl;
		lWeapon.mClip.mnAmmoPerClip = mClip.mnAmmoPerClip;
		lWeapon.mClip.mrMaxDamageBonus = mClip.mrMaxDamageBonus;
		lWeapon.mClip.mrMinDamageBonus = mClip.mrMinDamageBonus;
		lWeapon.mClip.mrChargeRate = mClip.mrChargeRate;
		lWeapon.mClip.meQuality = mClip.meQuality;
		// Affixes are derived data, so they are rebuilt after the stats are copied instead of
		// being copied directly.
		lWeapon.mClip.ConfigureAffixes();


		lWeapon.mStock.miLvl = mStock.miLvl;
		lWeapon.mStock.mrMaxDamageBonus = mStock.mrMaxDamageBonus;
		lWeapon.mStock.mrMinDamageBonus = mStock.mrMinDamageBonus;
		lWeapon.mStock.mrRecoilReduction = mStock.mrRecoilReduction;
		lWeapon.mStock.mrRecoilSupression = mStock.mrRecoilSupression;
		lWeapon.mStock.meQuality = mStock.meQuality;
		lWeapon.mStock.SetAffixes();
		

		lWeapon.mBarrel.mbAffectedByGravity = mBarrel.mbAffectedByGravity;
		lWeapon.mBarrel.miLvl = mBarrel.miLvl;
		lWeapon.mBarrel.mrBulletSpeed = mBarrel.mrBulletSpeed;
		lWeapon.mBarrel.mrEffectiveRange = mBarrel.mrEffectiveRange;
		lWeapon.mBarrel.mrMaxDamageBonus = mBarrel.mrMaxDamageBonus;
		lWeapon.mBarrel.mrMinDamageBonus = mBarrel.mrMinDamageBonus;
		lWeapon.mBarrel.meQuality = mBarrel.meQuality;
		lWeapon.mBarrel.SetAffixes();

		lWeapon.mScope.miLvl = mScope.miLvl;
		lWeapon.mScope.mrMaxDamageBonus = mScope.mrMaxDamageBonus;
		lWeapon.mScope.mrMinDamageBonus = mScope.mrMinDamageBonus;
		lWeapon.mScope.mrMinBloom = mScope.mrMinBloom;
		lWeapon.mScope.meQuality = mScope.meQuality;
		lWeapon.mScope.SetAffixes();

		lWeapon.mFiringMech.meFiringType = mFiringMech.meFiringType;
		lWeapon.mFiringMech.miLvl = mFiringMech.miLvl;
		lWeapon.mFiringMech.mrFiringRate = mFiringMech.mrFiringRate;
		lWeapon.mFiringMech.mrMaxDamageBonus = mFiringMech.mrMaxDamageBonus;
		lWeapon.mFiringMech.mrMinDamageBonus = mFiringMech.mrMinDamageBonus;
		lWeapon.mFiringMech.meQuality = mFiringMech.meQuality;
		lWeapon.mFiringMech.SetAffixes();

		lWeapon.CalculateFinalStats();

		// This is an exact float comparison. It holds because the same inputs are combined in the
		// same order as in the source weapon.
		if(lWeapon.mrDPM != this.mrDPM)
			throw new Exception("Weapon copy failed! (New weapon DPM" + lWeapon.mrDPM + " doesn't match old weapon DPM " + this.mrDPM + ")");

		return lWeapon;
	}
	
	}
