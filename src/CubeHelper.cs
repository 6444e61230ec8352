/*
 * Answers questions about cube type ids and edits the per-cube flag byte used to decide which
 * faces to draw, how light fades and what can be selected. ConfigureCache must run once before any
 * cached query. It evaluates the Old and Gen predicates, mostly backed by TerrainData, for every
 * type id below ushort.MaxValue and stores the results in the static arrays that the short
 * accessors index directly. In the flag byte, the low six bits mark faces and the top two hold an
 * orientation from 0 to 3. The facet helpers set or test face bits, and RotateFlags steps the
 * orientation.
 */
using UnityEngine;
/// <summary>
/// Store information about a cube
/// </summary>
public abstract class CubeHelper
{
	
	//--------------------------------------------------
	//------------------CUBE FLAGS----------------------
	//--------------------------------------------------
	
	//POSITION SHIFTS
	public const int TOP_SHIFT=0;
	/// <summary>
	/// Each shift is the bit index of the matching face constant below, so TOP is 1 &lt;&lt;
	/// TOP_SHIFT, BOT is 1 &lt;&lt; BOT_SHIFT, and so on up to WEST.
	/// </summary>
	public const int BOT_SHIFT=1;
	public const int NORTH_SHIFT=2;
	public const int SOUTH_SHIFT=3;
	public const int EAST_SHIFT=4;
	public const int WEST_SHIFT=5;
	/// <summary>
	/// The two orientation bits begin at bit 6, the same shift that RotateFlags applies directly
	/// when it unpacks and repacks the orientation.
	/// </summary>
	public const int ORIENTATION_SHIFT=6;
	//TOP 1 2^0;
	public const byte TOP=1;
	//BOT 2 2^1;
	public const byte BOT=2;
	//NORTH 4 2^2
	public const byte NORTH=4;
	//SOUTH 8 2^3
	public const byte SOUTH=8;
	//EAST 16 2^4
	public const byte EAST=16;
	//WEST 32 2^5
	public const byte WEST=32;
	
	/// <summary>
	/// FACEMASK covers the six face bits, 1+2+4+8+16+32 = 63. ORIENTATIONMASK covers bits 6 and 7,
	/// so the two masks together span the whole byte without overlap.
	/// </summary>
	public const byte FACEMASK = 0x3F;
	public const byte ORIENTATIONMASK=0xC0;

	// A segment is 16 cubes a side; SEGMENT_MOVE is the shift for one step of z in a cube index.
	public const int SEGMENT_SIZE = 16;
	public const int SEGMENT_MOVE = 4;
	
	/// <summary>
	/// These lookup tables are indexed by cube type id and stay null until ConfigureCache fills
	/// them, so any cached accessor called earlier throws.
	/// </summary>
	public static bool[] mabIsCubeTypePhysicsFluid;
	public static bool[] mabIsCubeTypeTransparent;
	public static bool[] mabIsCubeTypeSolid;
	public static bool[] mabIsCubeTypeGlass;
	public static bool[] mabIsCubeTypeHollow;
	public static bool[] mabIsCubeTypeCustom;
	public static bool[] mabIsCubeTypeColorised;
	public static bool[] mabIsCubeTypePaintable;
	public static bool[] mabIsCubePassable;

	public static bool[] mabHasObject;
	public static bool[] mabHasEntity;
	public static bool[] mabHasStages;
	public static MaterialCategories[] maCategory;

	public const byte mNoFaces = 0;
	/// <summary>
	/// mAllFaces equals FACEMASK, so a cube set to it passes IsEnclosed.
	/// </summary>
	public const byte mAllFaces = 63;
	/// <summary>
	/// In the layout given by the two masks, 65 (0x41) is orientation 1 in the top bits with only
	/// the TOP face bit set.
	/// </summary>
	public const byte mDefaultOrientation = 65;
	
	public static void ConfigureCache()
	{
		// The transparency table doubles as the "already configured" marker, so a second call
		// throws before any table is rebuilt.
		if( mabIsCubeTypeTransparent != null ){
			throw new AssertException( "ConfigureCache called multiple times!");
		}
		// Tables hold ushort.MaxValue entries, ids 0 to 65534, so id 65535 falls outside them; the
		// Old checks likewise return false for ids at or above that value.
		mabIsCubeTypeTransparent = new bool[ushort.MaxValue];
		mabIsCubeTypeSolid = new bool[ushort.MaxValue];
		mabIsCubeTypeGlass = new bool[ushort.MaxValue];
		mabIsCubeTypeHollow = new bool[ushort.MaxValue];
		mabIsCubeTypeCustom = new bool[ushort.MaxValue];
		mabIsCubeTypeColorised = new bool[ushort.MaxValue];
		mabIsCubeTypePaintable = new bool[ushort.MaxValue];
		mabIsCubePassable = new bool[ushort.MaxValue];
		mabIsCubeTypePhysicsFluid = new bool[ushort.MaxValue];
		mabHasEntity = new bool[ushort.MaxValue];
		mabHasObject = new bool[ushort.MaxValue];
		mabHasStages = new bool[ushort.MaxValue];
		maCategory = new MaterialCategories[ushort.MaxValue];

		// Results are computed once per id, so the cached answers reflect TerrainData only as it
		// stands when this loop runs.
		for(int i = 0; i < ushort.MaxValue; ++i ) {
			mabIsCubeTypeCustom[i] = IsCustomOld(i);
			mabIsCubeTypeTransparent[i] = IsCubeTransparentOld( i);
			mabIsCubeTypeSolid[i] = IsCubeSolidOld( i );
			mabIsCubeTypeGlass[i] = IsCubeGlassOld( i );
			mabIsCubeTypeHollow[i] = IsCubeHollowOld( i );
			mabIsCubeTypeColorised[i] = IsColorisedOld( i );
			mabIsCubeTypePaintable[i] = IsPaintableOld( i );
			mabIsCubePassable[i] = IsTypeConsideredPassableOld( i );
			mabIsCubeTypePhysicsFluid[i] = IsTypeConsideredFluidGen( i );
			mabHasEntity[i] = HasEntityOld( i );
			mabHasObject[i] = HasObjectOld( i );
			mabHasStages[i] = HasStagesOld( i );
			maCategory[i] = TerrainData.GetMaterialCategory((ushort)i);
		}
		Debug.Log("cache configured");
	}

	/// <summary>
	/// Overwrites the whole flag byte with zero, clearing the orientation bits as well as the
	/// faces; SetEnclosed below likewise replaces the byte with 63, so orientation ends up 0.
	/// </summary>
	public static void SetOpen(ref CubeData lCube )
	{
		lCube.meFlags = mNoFaces;		
	}
	public static void SetEnclosed(ref CubeData lCube )
	{
		lCube.meFlags = mAllFaces;
	}
	
	/// <summary>
	/// Custom-range types and types with an attached object keep an orientation in their flag byte;
	/// UsesFlags additionally counts CopperWire.
	/// </summary>
	public static bool UsesOrientation(int lType)
	{
		return mabIsCubeTypeCustom[lType] || mabHasObject [lType];
	}
	
	public static bool UsesFlags(int lType)
	{
		return UsesOrientation (lType) || lType == eCubeTypes.CopperWire;
	}
	public static bool HasEntity(int lType)
	{
		return mabHasEntity [lType];
	}
	public static bool HasEntityOld(int lType)
	{
		return TerrainData.hasEntity(lType);
	}
	
	public static bool HasObject(int lType)
	{
		return mabHasObject [lType];
	}
	public static bool HasObjectOld(int lType)
	{
		return TerrainData.hasObject(lType);
	}

	/// <summary>
	/// Only CopperWire counts, and IsCubeSelectable uses it to make wire selectable even when it is
	/// not solid.
	/// </summary>
	public static bool HasEmbeddedObject(int lType)
	{
		if(lType == eCubeTypes.CopperWire)
			return true;
		return false;
	}
	
	/// <summary>
	/// Reads the table that ConfigureCache fills from IsTypeConsideredFluidGen, so only SandFluid
	/// and MagmaFluid report true.
	/// </summary>
	public static bool IsTypeConsideredFluid(int lType)
	{
		return mabIsCubePhysicsFluidLookup(lType);
	}

	private static bool mabIsCubePhysicsFluidLookup(int lType)
	{
		return mabIsCubeTypePhysicsFluid[lType];
	}

	/// <summary>
	/// Predetermines the blocks that will be in the heavily A-LIFE infested areas, based on cube colour data
	/// </summary>
	/// <returns>true if its heavily gen'd</returns>
	public static bool IsT4Block(ushort lCube, ushort lValue)
	{
		// Each listed type returns true whatever lValue is; for MachinePlacementBlock the answer
		// depends on lValue instead.
		if(lCube== eCubeTypes.T4_Conduit)
			return true;
		if(lCube== eCubeTypes.MB_Ore_Extractor_Drill)
			return true;
		if(lCube== eCubeTypes.MB_Ore_Extractor_Motor)
			return true;
		if(lCube== eCubeTypes.GeothermalGenerator)
			return true;
		if(lCube== eCubeTypes.HeatConductingPipe)
			return true;
		if(lCube== eCubeTypes.CastingPipe)
			return true;
		if(lCube== eCubeTypes.ContinuousCastingBasin)
			return true;
		if(lCube== eCubeTypes.BlastFurnace)
			return true;
		if(lCube== eCubeTypes.MachinePlacementBlock)
		{
			// Values 9 through 17 inclusive return true, while any other value falls out of the
			// switch to false. For example, value 12 gives true and value 8 gives false.
			switch(lValue)
			{
			case 9: return true;
			case 10: return true;
			case 11: return true;
			case 12: return true;
			case 13: return true;
			case 14: return true;
			case 15: return true;
			case 16: return true;
			case 17: return true;
			}
		}
		return false;
	}

	public static bool IsDapperDLCBlock(ushort lCube, ushort lValue)
	{
		if(lCube == eCubeTypes.PumpkinTorch)
			return true;
		if(lCube == eCubeTypes.SnowmanTorch)
			return true;
		// The raw type ids 143 to 146 are compared directly rather than through eCubeTypes names.
		if(lCube == 143 || lCube == 144 || lCube == 145 || lCube == 146)
			return true;
		return false;
	}
	
	/// <summary>
	/// Determines the blocks that are classed as a fluid by the engine.
	/// </summary>
	/// <returns><c>true</c>, if cube is fluid, <c>false</c> otherwise.</returns>
	/// <param name="lType">type</param>
	private static bool IsTypeConsideredFluidGen(int lType)
	{
		if(lType == eCubeTypes.SandFluid)
			return true;
		if(lType == eCubeTypes.MagmaFluid)
			return true;
		return false;
	}

	//is the player passable (can walk through it)
	public static bool IsTypeConsideredPassable(int lType)
	{
		// This is the cached result of IsTypeConsideredPassableOld for lType.
		return mabIsCubePassable [lType];
	}
	private static bool IsTypeConsideredPassableOld(int lType)
	{
		if(lType == eCubeTypes.Air)
			return true;
		if(lType == eCubeTypes.Water)
			return true;
		if(lType == eCubeTypes.WaterSpawner)
			return true;
		if(lType == eCubeTypes.Torch)
			return true;
		if(lType == eCubeTypes.BlueLight)
			return true;
		if(lType == eCubeTypes.RedLight)
			return true;
		if(lType == eCubeTypes.GreenLight)
			return true;
		if(lType == eCubeTypes.EmergencyLight)
			return true;
		if(lType == eCubeTypes.OrangeLight)
			return true;
		if(lType == eCubeTypes.PurpleLight)
			return true;
		if(lType == eCubeTypes.RainbowLight)
			return true;
		if(lType == eCubeTypes.WhiteLight)
			return true;
		if(lType == eCubeTypes.TNT)
			return true;
		if(lType == eCubeTypes.EasterEgg)
			return true;
		// The fixed list above is checked first. Any remaining type in the custom range is
		// reported as not passable before TerrainData is asked.
		if(IsCustomOld( lType))
			return false;
		return TerrainData.isPassable(lType);
	}
	
	/// <summary>
	/// ORs the flag into the existing byte, so other face bits and the orientation bits are kept;
	/// passing several bits at once sets them all.
	/// </summary>
	public static void SetEnclosed(ref CubeData lCube,byte Flag)
	{
		lCube.meFlags |= Flag;
	}

	public static void SetEnclosed( ref byte flags, byte newFlag)
	{
		flags = (byte)(flags | newFlag);
	}

	/// <summary>
	/// The result is true if any bit of Flag is set in flags, so passing TOP|BOT tests for either
	/// face, not both.
	/// </summary>
	public static bool hasFacet(byte flags, byte Flag)
	{
		return (flags&Flag) > 0;
	}
	
	/// <summary>
	/// The orientation bits are masked off first. For example, 0xFF and 0x3F both count as
	/// enclosed, while 0x3E does not because TOP is open.
	/// </summary>
	internal static bool IsEnclosed(int lFlags)
	{
		return (lFlags & FACEMASK)==FACEMASK;
	}
	
	/// <summary>
	/// Like IsEnclosed, this ignores orientation, so 0xC0 counts as open.
	/// </summary>
	internal static bool IsOpen(int lFlags)
	{
		return (lFlags & FACEMASK)==0;
	}
	
	public static bool ShouldRenderFacet(ref CubeData lCube, byte Flag)
	{
		return (lCube.meFlags&Flag) > 0;
	}
	public static bool ShouldRenderFacet( byte lFlags, byte Flag)
	{
		return (lFlags&Flag) > 0;
	}
	
	/// <summary>
	/// The bitwise complement clears only the given face bits and leaves the rest of the byte as it
	/// was.
	/// </summary>
	public static void SetOpen(ref CubeData lCube,byte Flag)
	{
		lCube.meFlags &= (byte)~Flag;
	}

	/// <summary>
	/// This variant returns the new byte and leaves the caller's variable unchanged; the ref
	/// overload below writes the result back instead.
	/// </summary>
	public static byte SetOpen( byte flags, byte newFlag)
	{
		return (byte)(flags & (~newFlag));
	}

	public static void SetOpen( ref byte flags, byte newFlag)
	{
		flags = (byte)(flags & (~newFlag));
	}
	
	public static bool IsCubeTransparent(int leType)
	{
		return mabIsCubeTypeTransparent[leType];
	}
	public static bool IsCubeTransparentOld(int leType)
	{
		// These four types return true before the range and custom checks, so they are transparent
		// whatever TerrainData holds for them.
		if( leType == eCubeTypes.Air
		   || leType == eCubeTypes.NULL
		   || leType == eCubeTypes.WaterSpawner
		   || leType == eCubeTypes.Water )
			return true;

		// This guard keeps ids at or above ushort.MaxValue away from the custom check and from
		// TerrainData.
		if( leType >= ushort.MaxValue){
			return false;
		}
		// The whole custom range counts as transparent, so solid neighbours keep drawing their
		// faces toward custom blocks.
		if( IsCustomOld( leType))
			return true;
		return TerrainData.isTransparent( leType);
	}

	public static bool IsCubeGlassOld(int leType)
	{
		if( leType >= ushort.MaxValue){
			return false;
		}
		// Custom-range types are never glass or hollow here, which keeps them out of the
		// glass-seam and hollow rules in ShouldGenerateFacet.
		if( IsCustomOld( leType))
			return false;
		return TerrainData.isGlass( leType);
	}
	public static bool IsCubeGlass(int leType)
	{
		return mabIsCubeTypeGlass [leType];
	}
	public static bool IsCubeHollowOld(int leType)
	{
		if( leType >= ushort.MaxValue){
			return false;
		}
		if( IsCustomOld( leType))
			return false;
		return TerrainData.isHollow( leType);
	}
	public static bool IsCubeHollow(int leType)
	{
		return mabIsCubeTypeHollow [leType];
	}
	public static bool IsCubeSolid(int leType)
	{
		return mabIsCubeTypeSolid[leType];
	}
	public static bool IsCubeSolidOld(int leType)
	{
		// TNT, air, the lights, the easter egg, NULL, water and custom types are all reported as
		// non-solid before TerrainData is consulted, even though TNT is listed as passable above.
		if( leType == eCubeTypes.TNT )
			return false;

		if( leType == eCubeTypes.Air
		   || leType == eCubeTypes.Torch
		   || leType == eCubeTypes.BlueLight
		   || leType == eCubeTypes.GreenLight
		   || leType == eCubeTypes.OrangeLight
		   || leType == eCubeTypes.PurpleLight
		   || leType == eCubeTypes.RainbowLight
		   || leType == eCubeTypes.RedLight
		   || leType == eCubeTypes.WhiteLight
		   || leType == eCubeTypes.EmergencyLight
		   || leType == eCubeTypes.EasterEgg
		   || leType == eCubeTypes.NULL
		   ){
			return false;
		}
		if( leType == eCubeTypes.WaterSpawner)
			return false;
		if( leType == eCubeTypes.Water)
			return false;

		if( IsCustomOld( leType )){
			return false;
		}
		return TerrainData.isSolid( leType);
	}

	/// <summary>
	/// Determines if the cube is selectable by the player.
	/// </summary>
	/// <returns><c>true</c> if is selectable; otherwise, <c>false</c>.</returns>
	/// <param name="leType">Le type.</param>
	public static bool IsCubeSelectable(int leType)
	{
		// Checks run in order: custom, attached object, embedded object (CopperWire), then
		// solidity. Every check reads the cached tables, so ConfigureCache must already have run.
		if( IsCustom( leType )){
			return true;
		}
		if( HasObject(leType)){
			return true;
		}
		if( HasEmbeddedObject(leType)){
			return true;
		}

		return IsCubeSolid (leType);
	}



	/// <summary>
	/// Both bounds are inclusive, so CustomMin and CustomMax themselves count as custom.
	/// </summary>
	public static bool IsCustomOld(int leType)
	{
		return leType >= eCubeTypes.CustomMin && leType <= eCubeTypes.CustomMax;
	}

	public static bool IsCustom(int leType)
	{
		return mabIsCubeTypeCustom [leType];
	}

	public static bool IsColorisedOld( int cube ){
		return TerrainData.isColorised( cube );
	}
	public static bool IsColorised( int cube ){
		return mabIsCubeTypeColorised[cube];
	}
	public static bool IsPaintableOld( int cube ){
		return TerrainData.isPaintable( cube );
	}
	public static bool IsPaintable( int cube ){
		return mabIsCubeTypePaintable[cube];
	}


	/// <summary>
	/// Membership is decided only by the fixed list of type ids that follows; no table lookup is
	/// involved.
	/// </summary>
	public static bool IsHighCalorie( ushort lCube ){
		return	lCube == eCubeTypes.Leaves ||
				lCube == eCubeTypes.LeavesOrange ||
				lCube == eCubeTypes.LeavesRed ||
				lCube == eCubeTypes.LeavesYellow ||
				lCube == eCubeTypes.Tree ||
				lCube == eCubeTypes.TreeStump ||
				lCube == eCubeTypes.OreCoal ||
				lCube == eCubeTypes.OreEnrichedCoal ||
				lCube == eCubeTypes.AlienPlant;
	}
	public static bool IsGarbage( ushort lCube ){
		return	lCube == eCubeTypes.Dirt || lCube == eCubeTypes.Grass || 
				lCube == eCubeTypes.Snow ||
				lCube == eCubeTypes.Rock ||
				lCube == eCubeTypes.RoughHewnRock ||
				lCube == eCubeTypes.DeepStone ||
				lCube == eCubeTypes.RoughHewnRockOld ||
				lCube == eCubeTypes.Bedrock ||
				lCube == eCubeTypes.SandFluid ||
				lCube == eCubeTypes.MagmaFluid ||  
				lCube == eCubeTypes.Rubble;
	}


	/// <summary>
	/// This list matches IsIngottableOre except that it also includes OreBioMass and OreCrystal,
	/// which are smeltable but not ingottable.
	/// </summary>
	public static bool IsSmeltableOre( ushort lCube ){
		return	lCube == eCubeTypes.OreCopper || 
				lCube == eCubeTypes.OreIron || 
				lCube == eCubeTypes.OreGold || 
				lCube == eCubeTypes.OreLithium || 
				lCube == eCubeTypes.OreTin || 
				lCube == eCubeTypes.OreNickel || 
				lCube == eCubeTypes.OreBioMass || 
				lCube == eCubeTypes.OreCrystal || 
				lCube == eCubeTypes.OreTitanium || 
				lCube == eCubeTypes.OreEmerald_T4_1 || 
				lCube == eCubeTypes.OreDiamond_T4_2 || 
				lCube == eCubeTypes.OreRuby_T5_1 || 
				lCube == eCubeTypes.Magmacite || 
				lCube == eCubeTypes.Uranium_T7;
	}
	public static bool IsIngottableOre( ushort lCube ){
		return	lCube == eCubeTypes.OreCopper || 
				lCube == eCubeTypes.OreIron || 
				lCube == eCubeTypes.OreGold || 
				lCube == eCubeTypes.OreLithium || 
				lCube == eCubeTypes.OreTin || 
				lCube == eCubeTypes.OreNickel || 
				lCube == eCubeTypes.OreTitanium || 
				lCube == eCubeTypes.OreEmerald_T4_1 || 
				lCube == eCubeTypes.OreDiamond_T4_2 || 
				lCube == eCubeTypes.OreRuby_T5_1 || 
				lCube == eCubeTypes.Magmacite || 
				lCube == eCubeTypes.Uranium_T7 ;
	}

	/// <summary>
	/// Both this check and IsMachine read the category table that ConfigureCache fills from
	/// TerrainData.GetMaterialCategory.
	/// </summary>
	public static bool IsOre( ushort lCube )
	{
		return (GetCategory(lCube) == MaterialCategories.Ore);
	}

	public static bool IsMachine( ushort lCube ){
		return (GetCategory(lCube) == MaterialCategories.Machine);
	}

	public static bool HasStagesOld( int cube ){
		// A missing entry, a null Stages list or an empty one all give false; only a list with at
		// least one stage gives true.
		TerrainDataEntry lEntry = TerrainData.mEntries[cube];
		if( lEntry != null ){
			if( lEntry.Stages != null ){
				if( lEntry.Stages.Count > 0 )
					return true;
			}
		}
		return false;
	}
	public static bool HasStages( int cube ){
		return mabHasStages [cube];
	}


	public static MaterialCategories GetCategory( ushort cube ){
		return maCategory[cube];
	}

	//facet - determines if a facet between source and target should be rendered 
	//source is the block in consideration, target is a nieghbour block adjacent
	public static bool ShouldGenerateFacet (int lSource, int lTarget){
		// An opaque neighbour (solid, neither glass nor hollow) hides the face whatever the source
		// is. Otherwise a hollow source always draws it. A glass source beside the same glass type
		// does not, which hides seams inside glass. Any other solid source draws it. Example: a
		// solid non-glass source beside a non-solid target reaches the solid check and returns
		// true, while a non-solid source returns false.
		if((IsCubeSolid(lTarget) && !IsCubeGlass(lTarget) && !IsCubeHollow(lTarget)))
			return false;
		//hollow always returns a facet
		if(IsCubeHollow(lSource))
			return true;
		//if same glass with glass beside
		if(IsCubeGlass(lSource) && lSource==lTarget)
			return false;
		//source is solid draw
		if(IsCubeSolid(lSource))
			return true;

		return false;
	}

	//gets the enclosed value of a face
	public static void CalculateFacet (ref byte flag, byte direction, ushort source, ushort target)
	{
		// Only the given direction bit changes, so calling this once per neighbour builds the face
		// bits without touching orientation.
		if( ShouldGenerateFacet(source,target))
			SetEnclosed( ref flag, direction );
		else 
			SetOpen( ref flag, direction );
	}
	
	public static byte RotateFlags (byte currentFlags, bool rotateClockWise)
	{
		// The face bits are kept aside and recombined unchanged at the end, so rotating never
		// alters which faces are drawn.
		int faces=currentFlags&FACEMASK;
		int orientation=(currentFlags&ORIENTATIONMASK)>>6;
		// Clockwise steps down and wraps from 0 to 3, while counter-clockwise steps up and wraps
		// from 3 to 0. For example, 0x41 (orientation 1, TOP) becomes 0x01 when turned clockwise
		// and 0x81 when turned counter-clockwise.
		if(rotateClockWise)
		{
			if(orientation==0)
				orientation=3;
			else
				orientation--;
		}
		else
		{
			if(orientation==3)
				orientation=0;
			else
				orientation++;
		}
		return (byte)(faces|(orientation<<6));
	}

	/// <summary>
	/// TOP gives (0,1,0) and BOT (0,-1,0). Any unknown value gives Vector3.up.
	/// </summary>
	public static Vector3 GetDirectionVector (byte direction)
	{
		// Exact equality is used, so a byte carrying several face bits or orientation bits matches
		// none of the cases and yields Vector3.up.
		if(direction==TOP)
			return new Vector3(0,1,0);
		if(direction==BOT)
			return new Vector3(0,-1,0);
		if(direction==EAST)
			return new Vector3(1,0,0);
		if(direction==WEST)
			return new Vector3(-1,0,0);
		// NORTH maps to negative z and SOUTH to positive z, while EAST and WEST map to positive
		// and negative x.
		if(direction==NORTH)
			return new Vector3(0,0,-1);
		if(direction==SOUTH)
			return new Vector3(0,0,1);
		return Vector3.up;
	}
	
	/// <summary>
	/// Transparent types take 1 off the light level and all other types take 3, and the result
	/// never goes below zero. For example, level 5 through an opaque type gives 2, and level 2
	/// gives 0.
	/// </summary>
	internal static byte GetReducedLightlevel (byte level,int type)
	{
		int reduceAmt=1;
		if(!IsCubeTransparent(type))
			reduceAmt=3;
		if(level<=reduceAmt)
			return 0;
		return (byte)(level-reduceAmt);
	}


	/// <summary>
	/// A type with no TerrainData entry falls back to PrimaryTerrain instead of failing on the null
	/// entry.
	/// </summary>
	public static SegmentRendererLayerType GetLayerType( int cubeType ){
		if( TerrainData.mEntries[cubeType] == null )
			return SegmentRendererLayerType.PrimaryTerrain;
		return TerrainData.mEntries [cubeType].LayerType;
	}

	public static bool IsMultiBlockMachine(ushort lCube)
	{
		if(
			lCube == eCubeTypes.FusionPowerPylon ||
			lCube == eCubeTypes.GeothermalGenerator ||
			lCube == eCubeTypes.MB_Ore_Extractor_Drill ||
			lCube == eCubeTypes.MB_Ore_Extractor_Motor ||
			lCube == eCubeTypes.BlastFurnace ||
			lCube == eCubeTypes.ContinuousCastingBasin ||
			lCube == eCubeTypes.MachinePlacementBlock ||
			lCube == eCubeTypes.CargoLiftController ||
			lCube == eCubeTypes.OrbitalEnergyTransmitter ||
			lCube == eCubeTypes.PowerStorageBlock_T4 ||
			lCube == eCubeTypes.PowerStorageBlock_T5 ||
			lCube == eCubeTypes.SolarPanel_MK2 ||
			lCube == eCubeTypes.Turret_MK4 ||
			lCube == eCubeTypes.RefineryReactorVat ||
			lCube == eCubeTypes.JetTurbineGenerator ||
			lCube == eCubeTypes.Laboratory ||
			lCube == eCubeTypes.SpiderBotBase ||
			lCube == eCubeTypes.T4_Conduit
			)
			return true;

		return false;
	}

	public static bool IsOppositeDirection (ushort a, ushort b)
	{
		// Masking drops the orientation bits, so 0x44 (orientation 1 with NORTH) is read as NORTH
		// and matches SOUTH (8). Values with more than one face bit hit the default case and
		// return false.
		a &= CubeHelper.FACEMASK;
		b &= CubeHelper.FACEMASK;
		switch(a)
		{
		case CubeHelper.NORTH:
			return (b == CubeHelper.SOUTH);
		case CubeHelper.SOUTH:
			return (b == CubeHelper.NORTH);
		case CubeHelper.EAST:
			return (b == CubeHelper.WEST);
		case CubeHelper.WEST:
			return (b == CubeHelper.EAST);
		case CubeHelper.TOP:
			return (b == CubeHelper.BOT);
		case CubeHelper.BOT:
			return (b == CubeHelper.TOP);
		default:
			return false;
		}
	}

	public static string GetDirectionName(ushort faceValue)
	{
		// Only a single face bit has a name; zero, or several bits together such as 5, produce
		// "FACE ERROR".
		switch(faceValue & 63)
		{
		case 1:return "Top";
		case 2:return "Bottom";
		case 4:return "North";
		case 8:return "South";
		case 16:return "East";
		case 32:return "West";
		}
		return "FACE ERROR";
	}
}
