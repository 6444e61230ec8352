using UnityEngine;

public class    DroppedItemData
{
    public	ItemBase	mItem;				// What am in?
    public	GameObjectWrapper	mWrapper;	// What does my gameobject look like?

	public	Segment		mSegment;
    public	int			mnServerID;			// The server's ID for this item.
    public	int			mnLocalID;			// My ID in a local list.
    public	int			mnSourcePlayerID;	// The ID of the player I was dropped by.
    public	long		mWorldX;			// Where in the world am I?
    public	long		mWorldY;			// Where in the world am I?
    public	long		mWorldZ;			// Where in the world am I?
    public	Vector3		mBlockInternalOffset;

    public	bool		mbHasTargetCoords;	//  Valid target
    public	long		mTargetX;			// Where I'm beamed to for player pickup
    public	long		mTargetY;			// Where I'm beamed to for player pickup
    public	long		mTargetZ;			// Where I'm beamed to for player pickup
    public	Vector3		mTargetBlockOffset;

    public	Vector3		mVelocity;			// Which way am I currently going?
    public	bool		mbOnGround;			// Am I currently on the ground, and not moving?
    public	bool		mbDoDust;			// Do I kick up dust when a new segment comes in?
    public	float		mrAwakeTime;		// How long I have been moving around?
    public	float		mrSleepTime;		// How long have I been sleeping?
    public	float		mrLifeRemaining;	// Lifetime left till I am eaten.
    public	bool		mbHandledExternally;// In the tractor beam.
	public	float		mrFallTime;

    public	DroppedItemData()
	{
		// Items start with 300 seconds of life and no server, local or source player ID.
		mrLifeRemaining = 300.0f;
		mnServerID = -1;
		mnLocalID = -1;
		mnSourcePlayerID = -1;
    }

    /// <summary>
    /// Returns the spawned object to the manager and forgets it; calling it again does nothing.
    /// </summary>
    public void DropGameObject()
    {
        if (mWrapper != null)
        {
            SpawnableObjectManagerScript.instance.ClearObject( mWrapper );
            mWrapper = null;
        }
    }

    /// <summary>
    /// Cube stacks are judged by cube type alone; item stacks are only checked when the panic level
    /// is above zero.
    /// </summary>
    public bool QueryIfGarbage( int lnPanicLevel )
    {
        if ( mItem != null )
        {
            if( mItem.mType == ItemType.ItemCubeStack )
            {
                ushort lType = ( mItem as ItemCubeStack ).mCubeType;
                if ( CubeHelper.IsGarbage( lType ) )
                {
                    return true;
                }
            }
            if( mItem.mType == ItemType.ItemStack && lnPanicLevel > 0 )
            {
                int lType = ( mItem as ItemStack ).mnItemID;
                // No need to store read data for drugs etc.
                if ( lType == 4100 ) { return true; } 
                if ( lType == 4001 ) { return true; } 
                if ( lType == 4003 ) { return true; } 
                if ( lType == 4005 ) { return true; } 
                if ( lType == 4007 ) { return true; } 
                if ( lType == 4009 ) { return true; } 
            }
        } 

        return false;
    }

    /// <summary>
    /// Moves whole units of the offset into the block coordinates; for example x 10 with offset 2.5
    /// becomes x 12 with offset 0.5.
    /// </summary>
    public static	void	UpdateBlockOffset(ref long x, ref long y, ref long z, ref Vector3 offset)
    {
        // Floor rather than a cast keeps negative offsets right: -0.25 becomes -1 and 0.75.
        float	xf = Mathf.Floor( offset.x );
        float	yf = Mathf.Floor( offset.y );
        float	zf = Mathf.Floor( offset.z );
        
        offset = (offset - new Vector3( xf, yf, zf ));
        x += (long)xf;
        y += (long)yf;
        z += (long)zf;
    }
}
