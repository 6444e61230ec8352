/*
 * Keeps a table of achievement entries indexed by the eAchievements enum. It unlocks them locally
 * and, when the Steam client is initialized, through SteamUserStats, using the enum member's name
 * as the API name. Start fills the table and sets the static instance, so anything using instance
 * or the static table must run after it. Game code reports events through the check methods,
 * counters and static flags. Update applies any queued delayed unlock and a debug key combination,
 * and runs the smelting and multiplayer checks every 600 frames or after a player joins. Unlocking
 * sets the local Achieved flag first, so each entry reaches Steam at most once per session.
 */
using System;
using Steamworks;
using UnityEngine;

public class Achievements : MonoBehaviour
{
	/// <summary>
	/// Holds a single pending delayed unlock, with eNumAchievements as the none-pending sentinel. A
	/// second UnlockAchievementDelayed call before the next Update replaces the first rather than
	/// queueing behind it.
	/// </summary>
	private static Achievements.eAchievements mDelayedUnlock = Achievements.eAchievements.eNumAchievements;

	private void Start()
	{
		Achievements.instance = this;
		// There are 87 slots, one per enum member before eNumAchievements. Only the entries added
		// below get names and values; the rest keep default struct values (not achieved, value 0,
		// null strings).
		Achievements.maAchievements = new Achievements.Achievement[87];
		this.AddAchievement(Achievements.eAchievements.eCreatedAWorld, "Genesis", "Created A FortressCraft World", 10);
		this.AddAchievement(Achievements.eAchievements.ePerfectionist, "Perfectionist", "Unlocked all FortressCraft Achievements", 50);
		this.AddAchievement(Achievements.eAchievements.eAboveAndBeyond, "Above And Beyond", "Purchased the game using the PlayPass", 25);
		this.AddAchievement(Achievements.eAchievements.eMindTheGap, "Mind The Gap", "Die by falling", 15);
		this.AddAchievement(Achievements.eAchievements.eThumbsUp, "Thumbs Up", "Liked 50 worlds", 25);
		this.AddAchievement(Achievements.eAchievements.eOtherWordlyTourist, "Other-worldly Tourist", "Visted 50 worlds", 25);
		this.AddAchievement(Achievements.eAchievements.eIndustrialRevolution, "Industrial Revolution", "Make a fully working factory", 25);
		this.AddAchievement(Achievements.eAchievements.eSeeingDouble, "Seeing double", "Use the copy and paste tool", 25);
		this.AddAchievement(Achievements.eAchievements.eHomage, "Homage", "Travel more than 1km in a minecart", 25);
		this.AddAchievement(Achievements.eAchievements.eWithFriendsLikeThese, "With friends like these...", "Have 3 or more friends in your world", 50);
		this.AddAchievement(Achievements.eAchievements.ePajitnovComplex, "Pajitnov Complex", "Build more than 50,000 blocks", 25);
		this.AddAchievement(Achievements.eAchievements.eDemolitionMan, "Demolition Man", "Blow up more than 1,000,000 blocks with TNT", 25);
		this.AddAchievement(Achievements.eAchievements.eLazyTourist, "Lazy Tourist", "Travel more than 1km on a conveyor", 25);
		this.AddAchievement(Achievements.eAchievements.eFreshAirIsOverrated, "Fresh Air Is Overrated", "Play for more than 6 hours straight", 35);
		this.AddAchievement(Achievements.eAchievements.eWorkingClass, "Working Class", "Place more than 100 blocks in someone else's world", 40);
		this.AddAchievement(Achievements.eAchievements.eBigVersionLittleVersion, "Big Version. Little Version!", "Place a custom block", 50);
		this.AddAchievement(Achievements.eAchievements.eHouseOfPain, "House Of Pain", "Bounce on a trampoline more than 1,000 times", 10);
		this.AddAchievement(Achievements.eAchievements.eBlockaholic, "Blockaholic", "Amass 24 hours total play time", 50);
		this.AddAchievement(Achievements.eAchievements.eMilkNoSugar, "Milk, no sugar", "Reach the Obscure rank", 25);
		this.AddAchievement(Achievements.eAchievements.eHelpinNoobs, "Helpin' Noobs", "Vote on 10 worlds ranked Obscure or less", 50);
		this.AddAchievement(Achievements.eAchievements.eVarietyIsTheSpiceOfLife, "Variety is the spice of life", "Build 1 of each block", 25);
		this.AddAchievement(Achievements.eAchievements.eFullyLoaded, "Fully loaded", "Use up all the custom slots", 50);
		this.AddAchievement(Achievements.eAchievements.eRelicHunter, "Relic hunter", "Find all the relics", 50);
		this.AddAchievement(Achievements.eAchievements.eIAmLegend, "I am Legend", "Make it to Legendary rank", 150);
		this.AddAchievement(Achievements.eAchievements.eForeman, "Foreman", "Build 1,000 blocks using the Li'l Builder", 50);
		this.AddAchievement(Achievements.eAchievements.eSwissCheese, "SwissCheese", "Remove 1,000 blocks using the Li'l Digger", 50);
		// Sums values over all 87 slots. Unnamed slots add 0, so with the entries above the logged
		// total is 985.
		int lnTotalValue = 0;
		for (int i = 0; i < 87; i++)
		{
			lnTotalValue += Achievements.maAchievements[i].mnValue;
		}
		Debug.Log(string.Concat(new object[]
		{
			"Achievement Manager configured ",
			87,
			" achievements, totalling ",
			lnTotalValue
		}));
	}

	/// <summary>
	/// This shortest overload supplies the placeholder unique string, and the five-argument
	/// overload then supplies -1 as the goal.
	/// </summary>
	private void AddAchievement(Achievements.eAchievements lAch, string lName, string lDesc, int lnValue)
	{
		this.AddAchievement(lAch, lName, lDesc, lnValue, "NO UNIQUE STRING");
	}

	/// <summary>
	/// Overwrites the slot at the enum's integer value and resets Achieved to false, so it must run
	/// before any unlock of that entry. The length checks only log an error; the entry is still
	/// stored either way, and both limits are 999.
	/// </summary>
	private void AddAchievement(Achievements.eAchievements lAch, string lName, string lDesc, int lnValue, string lnUniqueString, int lnTargetValue)
	{
		if (lName.Length > this.mnMaxAchievementNameLen)
		{
			Debug.LogError(lName + " is too long!");
		}
		if (lDesc.Length > this.mnMaxAchievementDescLen)
		{
			Debug.LogError(lName + " is too long!");
		}
		int lnIndex = (int)lAch;
		Achievements.maAchievements[lnIndex].Achieved = false;
		Achievements.maAchievements[lnIndex].mName = lName;
		Achievements.maAchievements[lnIndex].mDescription = lDesc;
		Achievements.maAchievements[lnIndex].mnValue = lnValue;
		Achievements.maAchievements[lnIndex].mnUniqueString = lnUniqueString;
		Achievements.maAchievements[lnIndex].mnGoal = lnTargetValue;
	}

	private void AddAchievement(Achievements.eAchievements lAch, string lName, string lDesc, int lnValue, string lnUniqueString)
	{
		this.AddAchievement(lAch, lName, lDesc, lnValue, lnUniqueString, -1);
	}

	/// <summary>
	/// The thresholds are tested independently, so one call can unlock several. A depth of -7000
	/// passes all three negative tests and unlocks eSpelunking, eRabbitHole and eHell, while 2000
	/// unlocks only eJoinMileHighClub. Repeat calls do nothing more, because UnlockAchievement
	/// returns early for entries already achieved.
	/// </summary>
	public void CheckDepthBasedAchievements(long lnDepth)
	{
		if (lnDepth > 1600L)
		{
			this.UnlockAchievement(Achievements.eAchievements.eJoinMileHighClub, false);
		}
		if (lnDepth < -1600L)
		{
			this.UnlockAchievement(Achievements.eAchievements.eSpelunking, false);
		}
		if (lnDepth < -3200L)
		{
			this.UnlockAchievement(Achievements.eAchievements.eRabbitHole, false);
		}
		if (lnDepth < -6400L)
		{
			this.UnlockAchievement(Achievements.eAchievements.eHell, false);
		}
	}

	/// <summary>
	/// Forces the multiplayer checks on the next Update instead of waiting for the 600-frame
	/// interval; Update clears the flag again.
	/// </summary>
	public void NetworkPlayerJoined()
	{
		this.mbCheckNetworkAchievements = true;
	}

	public void CheckAchievements(bool lbLoadTime)
	{
		bool lbAllAchieved = true;
		// Only the first 86 entries are checked. That covers every entry before eForce, except
		// ePerfectionist itself.
		for (int i = 0; i < 86; i++)
		{
			if (i != (int)Achievements.eAchievements.ePerfectionist && !Achievements.maAchievements[i].Achieved)
			{
				lbAllAchieved = false;
			}
		}
		// Slots never filled by AddAchievement still take part in the loop, so they must all be
		// unlocked too before ePerfectionist is granted.
		if (lbAllAchieved)
		{
			this.UnlockAchievement(Achievements.eAchievements.ePerfectionist, false);
		}
	}

	public void UpdateAchievement(Achievements.eAchievements ThisAch, bool lbLoadTime, int lnProgress)
	{
	}

	/// <summary>
	/// Pushes a numeric stat named after the enum member, converted to float. Unlike
	/// UnlockAchievement it does not call StoreStats, and while Steam is uninitialized nothing is
	/// sent.
	/// </summary>
	public void AchievementProgress(Achievements.eAchievements lAch, uint lnValue)
	{
		if (SteamManager.Initialized)
		{
			SteamUserStats.SetStat(lAch.ToString(), (float)lnValue);
		}
	}

	public void Update()
	{
		this.mnUpdates++;
		// Applies the unlock queued by UnlockAchievementDelayed, then resets the sentinel so it is
		// applied only once.
		if (Achievements.mDelayedUnlock != Achievements.eAchievements.eNumAchievements)
		{
			this.UnlockAchievement(Achievements.mDelayedUnlock);
			Achievements.mDelayedUnlock = Achievements.eAchievements.eNumAchievements;
		}
		// GetKeyDown on T makes this fire once per press while both modifiers are held, not on
		// every frame.
		if (Input.GetKey(KeyCode.LeftControl) && Input.GetKey(KeyCode.LeftShift) && Input.GetKeyDown(KeyCode.T))
		{
			this.UnlockAchievement(Achievements.eAchievements.eLoyalFan);
		}
		// Runs on every 600th Update call, or sooner after NetworkPlayerJoined.
		if (this.mbCheckNetworkAchievements || this.mnUpdates % 600 == 0)
		{
			// All three smelting flags must be set. They are cleared together so the unlock is not
			// attempted again.
			if (Achievements.mbSmeltedGold && Achievements.mbSmeltedNickel && Achievements.mbSmeltedTitanium)
			{
				Achievements.mbSmeltedGold = false;
				Achievements.mbSmeltedNickel = false;
				Achievements.mbSmeltedTitanium = false;
				this.UnlockAchievement(Achievements.eAchievements.eMasteredT2);
			}
			this.mbCheckNetworkAchievements = false;
			// The host branch and the eJoin50 branch exclude each other. A host with 50 or more
			// players gets e50sACrowd, while only a non-host gets eJoin50 for the same count.
			if (WorldScript.mbIsServer && NetworkManager.mbHostingServer)
			{
				this.UnlockAchievement(Achievements.eAchievements.eWorldHost);
				if (GameManager.mnCurrentTotalPlayers > 1)
				{
					this.UnlockAchievement(Achievements.eAchievements.eWorldJoined);
				}
				if (GameManager.mrTotalServerTime > 86400f)
				{
					this.UnlockAchievement(Achievements.eAchievements.eAroundTheClock);
				}
				if (GameManager.mnCurrentTotalPlayers >= 50)
				{
					this.UnlockAchievement(Achievements.eAchievements.e50sACrowd);
				}
			}
			else if (GameManager.mnCurrentTotalPlayers >= 50)
			{
				this.UnlockAchievement(Achievements.eAchievements.eJoin50);
			}
		}
	}

	public void ExplodedMeteor()
	{
		// A count of -1 marks counting as disabled. Any other value, including 0, is incremented
		// and sent as the meteorsexploded stat, without StoreStats.
		if (Achievements.mnMeteorsExploded == -1)
		{
			return;
		}
		Achievements.mnMeteorsExploded++;
		if (SteamManager.Initialized)
		{
			SteamUserStats.SetStat("meteorsexploded", Achievements.mnMeteorsExploded);
		}
	}

	/// <summary>
	/// Being static, this needs no instance; the unlock is applied in the instance's next Update.
	/// Entries already achieved are not queued, which keeps the single slot free.
	/// </summary>
	public static void UnlockAchievementDelayed(Achievements.eAchievements ThisAch)
	{
		if (Achievements.maAchievements[(int)ThisAch].Achieved)
		{
			return;
		}
		Achievements.mDelayedUnlock = ThisAch;
	}

	public void UnlockAchievement(Achievements.eAchievements ThisAch)
	{
		this.UnlockAchievement(ThisAch, false);
	}

	/// <summary>
	/// The local flag is set before the Steam call. An unlock made while Steam is not initialized
	/// is therefore never sent later, because further calls return at the first check. StoreStats
	/// follows SetAchievement to commit it.
	/// </summary>
	public void UnlockAchievement(Achievements.eAchievements ThisAch, bool lbLoadTime)
	{
		if (Achievements.maAchievements[(int)ThisAch].Achieved)
		{
			return;
		}
		Achievements.maAchievements[(int)ThisAch].Achieved = true;
		if (SteamManager.Initialized)
		{
			SteamUserStats.SetAchievement(ThisAch.ToString());
			SteamUserStats.StoreStats();
		}
	}

	/// <summary>
	/// Reads Steam's record, not the local table. Without Steam it logs an error and returns true,
	/// so callers treat the achievement as already unlocked and skip any work meant to grant it.
	/// </summary>
	public bool IsAchievementUnlocked(Achievements.eAchievements ThisAch)
	{
		if (SteamManager.Initialized)
		{
			bool result;
			SteamUserStats.GetAchievement(ThisAch.ToString(), out result);
			return result;
		}
		Debug.LogError("Please do not call this function until Steam is initialised!");
		return true;
	}

	/// <summary>
	/// Workshop sizes start at 2, so size 2 maps to slot 0 and size 8 to slot 6; for example, size
	/// 5 sets slot 3. Sizes below 2 are ignored.
	/// </summary>
	public void BuiltWorkShop(int lnSize)
	{
		if (lnSize < 2)
		{
			return;
		}
		lnSize--;
		lnSize--;
		PlayerStats.instance.mBuiltWorkShop[lnSize] = true;
		// Stops at the first size not yet built and logs it. eSevenDwarves is unlocked only when
		// all seven slots are set.
		for (int i = 0; i < 7; i++)
		{
			if (!PlayerStats.instance.mBuiltWorkShop[i])
			{
				Debug.Log("Player still needs to build workshop size " + (i + 2).ToString() + "!");
				return;
			}
		}
		this.UnlockAchievement(Achievements.eAchievements.eSevenDwarves, false);
	}

	/// <summary>
	/// Set in Start, so it is null until the component has started.
	/// </summary>
	public static Achievements instance;

	/// <summary>
	/// Static and shared by all instances. It is allocated in Start, so it exists only after Start
	/// has run.
	/// </summary>
	public static Achievements.Achievement[] maAchievements;

	private bool mbCheckNetworkAchievements;

	private bool mbGrabbedStatus;

	private int mnMaxAchievementNameLen = 999;

	private int mnMaxAchievementDescLen = 999;

	public static long GlobalBlocksBuilt;

	public static long GlobalMeteors;

	private int SteamBlocksBuilt;

	/// <summary>
	/// Counts Update calls and drives the 600-frame interval.
	/// </summary>
	private int mnUpdates;

	/// <summary>
	/// A value of -1 disables counting in ExplodedMeteor.
	/// </summary>
	public static int mnMeteorsExploded;

	public static int SteamBuild2Me;

	public static int SteamSuperBuilt;

	public static int SteamCopyPaste;

	/// <summary>
	/// Update unlocks eMasteredT2 once all three flags are true, then clears them.
	/// </summary>
	public static bool mbSmeltedTitanium;

	public static bool mbSmeltedNickel;

	public static bool mbSmeltedGold;

	/// <summary>
	/// One table slot. mnGoal is -1 and mnUniqueString holds the placeholder when AddAchievement is
	/// called without them.
	/// </summary>
	public struct Achievement
	{
		public bool Achieved;

		public string mName;

		public string mDescription;

		public int mnValue;

		public string mnUniqueString;

		public int mnGoal;
	}

	/// <summary>
	/// Member order fixes each table index, and ToString gives the Steam API name. Renaming a
	/// member changes what Steam receives, and reordering moves slots, including the range of 86
	/// checked in CheckAchievements. eNumAchievements is both the table size, 87, and the
	/// none-pending sentinel.
	/// </summary>
	public enum eAchievements
	{
		eCreatedAWorld,
		ePerfectionist,
		eAboveAndBeyond,
		eMindTheGap,
		eThumbsUp,
		eOtherWordlyTourist,
		eIndustrialRevolution,
		eSeeingDouble,
		eHomage,
		eWithFriendsLikeThese,
		ePajitnovComplex,
		eDemolitionMan,
		eLazyTourist,
		eFreshAirIsOverrated,
		eWorkingClass,
		eBigVersionLittleVersion,
		eHouseOfPain,
		eBlockaholic,
		eMilkNoSugar,
		eHelpinNoobs,
		eVarietyIsTheSpiceOfLife,
		eFullyLoaded,
		eRelicHunter,
		eIAmLegend,
		eForeman,
		eSwissCheese,
		eUploadAWorld,
		eSpelunking,
		eRabbitHole,
		eHell,
		eSevenDwarves,
		eJoinMileHighClub,
		eDownloadAWorld,
		ePlaceALight,
		eControlWeather,
		eUsePaintGun,
		eSaveADesign,
		eDayOne,
		eLoyalFan,
		eDeepBlue,
		eVoxelInParticular,
		eSphereSuperBuild,
		eCubeSuperBuild,
		eCylinderSuperBuild,
		eMeteorite,
		eWorkingNightAndDay,
		eSurvive,
		eSurviveDeath,
		ePlacedFirstOreExtractor,
		eSolarMK2,
		eHeaterMK2,
		eStartedT2,
		eMasteredT2,
		eExtractedOre,
		eMansBestFriend,
		eWorldHost,
		eWorldTraveller,
		e50sACrowd,
		eWorldJoined,
		eAroundTheClock,
		eJoin50,
		eVitaminDDeficiency,
		ePraisetheSun,
		eBiggerBattery,
		eMorePower,
		eToInfinityandBeyond,
		eFactMelter,
		eOtherDexter,
		eIceScream,
		eGlobalWarming,
		eNotaRollercoaster,
		eGameOver,
		eCamobotKilled,
		eFossilFuel,
		eSplittheSky,
		eMustGoFaster,
		eGoldDigger,
		eShootingGallery,
		eMightyMK1,
		eTurbinestoSpeed,
		eMynockKilled,
		eINNAFACE,
		eOpinionsareLike,
		ePurpleShark,
		eFlySwatter,
		eDireWolf20,
		eForce,
		eNumAchievements
	}
}
