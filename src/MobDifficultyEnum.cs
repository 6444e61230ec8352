/// <summary>
/// Names for the world's mob difficulty levels (DifficultySettings.MobDifficulty); Peaceful is the
/// lowest level, mob level 0.
/// </summary>
public static class MobDifficultyEnum
{
	public const DifficultySettings.eMobDifficulty Peaceful = DifficultySettings.eMobDifficulty.Easy;
}
