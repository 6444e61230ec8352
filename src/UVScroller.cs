/*
 * Scrolls the texture offset of this renderer's material in a direction set by angle, but only
 * after the game has started and while the renderer is visible. On a headless server it disables
 * itself.
 */
using UnityEngine;

public class UVScroller : MonoBehaviour 
{
	public	float scrollSpeed;
	public	float angle;
	public	float xTile = 1;
	public	float yTile = 1;
	public string UVName = string.Empty;
	Vector2 direction;
    float mrDist = 0f;
    static MaterialPropertyBlock mpb;

	void Awake()
	{

	}//Awake()
	// Use this for initialization
	void Start () 
	{       
        mpb = new MaterialPropertyBlock();
        // angle is in degrees: 0 scrolls along +x and 90 along +y.
        direction = new Vector2(Mathf.Cos(angle * Mathf.Deg2Rad), Mathf.Sin(angle * Mathf.Deg2Rad));
	}//Start()
	
	// Update is called once per frame
	void Update () 
	{
        if (PersistentSettings.mbHeadlessServer)
        {
            enabled = false;
            return;
        }

        if (!GameState.GameStarted)
            return;

        if (scrollSpeed == 0f)
            return;

        if (gameObject.GetComponent<Renderer>().isVisible)
        {
            // Distance grows only while the renderer is visible, so scrolling pauses off screen.
            // For example, speed 0.5 for 2 s at angle 90 gives an offset of (0, 1).
            mrDist += Time.deltaTime * scrollSpeed;
            float lrX = mrDist;
            gameObject.GetComponent<Renderer>().material.SetTextureOffset(UVName, new Vector2(direction.x * lrX, direction.y * lrX));
        }
	
	}//Update()

}//UVScroller
