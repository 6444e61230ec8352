/*
 * Scrolls a renderer's main texture, bump texture or both along a fixed angle while the renderer
 * is visible. It does this by pushing tiling and offset through a MaterialPropertyBlock each
 * frame.
 */
using UnityEngine;
 
public class UVScroller_PG : MonoBehaviour
{
    public bool ScrollMainMap = true;
    public float xTile = 1.0f;
    public float yTile = 1.0f;
    public float scrollSpeed = 0.5F;
    public float angle = 0.0f;
    Vector2 direction;
	
	private float mrDist = 0.0f;
	
	public bool ScrollBumpMap = false;
    /// <summary>
    /// The field is static, so all scrollers share one block, and each instance's Start replaces
    /// it. Each Update clears and refills the block before applying it, so no values carry over
    /// between renderers.
    /// </summary>
    private static MaterialPropertyBlock mpb;
	
	private Renderer mRend = null;
 
    void Awake()
    {
    }
 
    // Use this for initialization
    void Start()
    {
		mpb = new MaterialPropertyBlock();
		
        // The angle is in degrees; 0 scrolls along U and 90 along V.
        direction = new Vector2(Mathf.Cos(angle * Mathf.Deg2Rad), Mathf.Sin(angle * Mathf.Deg2Rad));
		mRend = gameObject.GetComponent<Renderer>();
    }
 
    // Update is called once per frame
    void Update()
    {
		
        if(PersistentSettings.mbHeadlessServer)
        {
            enabled = false;
            return;
        }
        
        if(scrollSpeed == 0.0f)
			return;

		if(mRend.isVisible)
		{
			// The distance only grows while the renderer is visible, so scrolling pauses off
			// screen. Each vector packs tiling in xy and offset in zw.
			mrDist += Time.deltaTime * scrollSpeed;
			float lDist = mrDist;

			mpb.Clear();
			if (ScrollMainMap)
			{
		        mpb.AddVector("_MainTex_ST", new Vector4(xTile, yTile, direction.x * lDist, direction.y * lDist));
			}
			if (ScrollBumpMap)
			{
		        mpb.AddVector("_BumpMap_ST", new Vector4(xTile, yTile, direction.x * lDist, direction.y * lDist));
			}
			mRend.SetPropertyBlock(mpb);
		}
    }
}
