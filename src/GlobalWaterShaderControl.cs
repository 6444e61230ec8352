using UnityEngine;

/// <summary>
/// Added by GameManager to drive the water shader's shared values. Nothing here renders water,
/// so it has no work to do; it stays so the component exists as the game expects.
/// </summary>
public class GlobalWaterShaderControl : MonoBehaviour
{
}
