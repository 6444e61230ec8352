/// <summary>
/// Four cache modes; None is an alias of NoCache and InfinitePlay is an alias of CacheOnly.
/// </summary>
public enum CacheUsageType : int {
	NoCache = 0,
	CompressDuringPlay = 1,
	CompressOnExit = 2,
	CacheOnly = 3,
	None = NoCache,
	InfinitePlay = CacheOnly
}
