// Stands in for the engine's standard image effects (Standard Assets) that sit on the cameras.
// Nothing is rendered: each effect keeps the settings the scripts set and read.
using UnityEngine;

public enum DofResolution { High, Medium }

public class SunShafts : MonoBehaviour
{
	public Transform sunTransform;
	public Color sunColor;
	public float sunShaftIntensity;
}

public class GlobalFog : MonoBehaviour
{
	public float startDistance;
	public float globalDensity;
	public Color globalFogColor;
}

public class NoiseEffect : MonoBehaviour
{
	public float grainIntensityMin;
	public float grainIntensityMax;
}

public class Fisheye : MonoBehaviour
{
	public float strengthX;
	public float strengthY;
}

public class DepthOfField34 : MonoBehaviour
{
	public DofResolution resolution;
}

public class Bloom : MonoBehaviour
{
}

public class BloomAndLensFlares : MonoBehaviour
{
}

public class Tonemapping : MonoBehaviour
{
}

public class SSAOEffect : MonoBehaviour
{
}

public class AntialiasingAsPostEffect : MonoBehaviour
{
}
