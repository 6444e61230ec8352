/// <summary>
/// Handle on a queued floating text (FloatingCombatTextManager.QueueText's entry): changing a
/// field here changes the queued entry before it is shown.
/// </summary>
public class FloatingCombatTextInstance
{
	FloatingCombatTextQueue mEntry;

	public FloatingCombatTextInstance(FloatingCombatTextQueue entry)
	{
		mEntry = entry;
	}

	public float mrStartRadiusRand
	{
		get { return mEntry.mrStartRadiusRand; }
		set { mEntry.mrStartRadiusRand = value; }
	}

	public static implicit operator FloatingCombatTextInstance(FloatingCombatTextQueue entry)
	{
		return entry == null ? null : new FloatingCombatTextInstance(entry);
	}
}
