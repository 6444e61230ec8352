/*
 * Two choices: do nothing (0, the default) or enable then play (1).
 */
namespace AnimationOrTween
{
	public enum EnableCondition
	{
		DoNothing = 0,
		EnableThenPlay = 1,
	}
}
