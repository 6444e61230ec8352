// Stands in for the camera filter pack, full-screen filters on a camera. Nothing is rendered:
// the filters keep the settings the scripts set (statics, shared by all instances, as the scripts use them).
using UnityEngine;

public class CameraFilterPack_AAA_SuperHexagon : MonoBehaviour
{
	public float HexaSize;
	public static float ChangeSpotSize;
	public static float ChangeRadius;
	public static float ChangeBorderSize;
	public static float ChangeAlphaHexa;
}

public class CameraFilterPack_Blur_Dithering2x2 : MonoBehaviour
{
	public static Vector2 ChangeDistance;
}

public class CameraFilterPack_Blur_GaussianBlur : MonoBehaviour
{
	public static float ChangeSize;
}

public class CameraFilterPack_Blur_Noise : MonoBehaviour
{
}

public class CameraFilterPack_Color_BrightContrastSaturation : MonoBehaviour
{
	public static float ChangeSaturation;
}

public class CameraFilterPack_Sharpen_Sharpen : MonoBehaviour
{
	public static float ChangeValue;
}
