public static class UniverseAddress
{
	/// <summary>
	/// World cube coordinate of the universe origin; positions shown to players are relative to it.
	/// </summary>
	public const long UNIVERSE_ORIGIN_CUBES = 4611686017890516992L;
}
