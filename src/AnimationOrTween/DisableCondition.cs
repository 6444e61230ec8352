/*
 * Disable choices reuse Direction's signed values: -1 reverse, 1 forward, 0 neither.
 */
namespace AnimationOrTween
{
  public enum DisableCondition
  {
	  DisableAfterReverse = -1,
	  DoNotDisable = 0,
	  DisableAfterForward = 1,
  }
}
