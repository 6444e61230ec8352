/// <summary>
/// Holds the grid size, octave count, persistence, per-axis zoom and seed for one noise layer. It
/// allocates an output grid maData of xSize by ySize by zSize floats and builds one
/// PerlinOctaveCache per octave. Each octave gets its own index and the same zooms, sizes and seed.
/// Generate must be called with a node position before the octave caches hold values for that
/// position. It only forwards to the octaves and does not fill maData.
/// </summary>
public class PerlinCacheInstance
{
	public byte mMethod;

	public int mnOctaveCount;

	public float mrPersistence;

	public float mrOffset;

	public int mnZoomX;

	public int mnZoomY;

	public int mnZoomZ;

	public int mnXSize;

	public int mnYSize;

	public int mnZSize;

	public float[,,] maData;

	/// <summary>
	/// Allocated only by the constructors that take an offset, which also set mMethod to 1; when
	/// mMethod is 0 this stays null.
	/// </summary>
	public float[,,] maPrevDensity;

	public PerlinOctaveCache[] mOctaves;

	/// <summary>
	/// The single zoom is copied to all three axes, and the octave caches are still built through
	/// their per-axis constructor.
	/// </summary>
	public PerlinCacheInstance(int xSize, int ySize, int zSize, int octaveCount, float persistence, int zoom, int seed)
	{
		this.mMethod = (byte)0;
		this.maData = new float[xSize, ySize, zSize];
		this.mnOctaveCount = octaveCount;
		this.mnZoomX = zoom;
		this.mnZoomY = zoom;
		this.mnZoomZ = zoom;
		this.mOctaves = new PerlinOctaveCache[octaveCount];
		this.mnXSize = xSize;
		this.mnYSize = ySize;
		this.mnZSize = zSize;
		this.mrPersistence = persistence;
		for (int i = 0; i < octaveCount; i++)
		{
			this.mOctaves[i] = new PerlinOctaveCache(i, this.mnZoomX, this.mnZoomY, this.mnZoomZ, this.mnXSize, this.mnYSize, this.mnZSize, seed);
		}
	}

	public PerlinCacheInstance(int xSize, int ySize, int zSize, int octaveCount, float persistence, int zoomX, int zoomY, int zoomZ, int seed)
	{
		this.mMethod = (byte)0;
		this.maData = new float[xSize, ySize, zSize];
		this.mnOctaveCount = octaveCount;
		this.mnZoomX = zoomX;
		this.mnZoomY = zoomY;
		this.mnZoomZ = zoomZ;
		this.mOctaves = new PerlinOctaveCache[octaveCount];
		this.mnXSize = xSize;
		this.mnYSize = ySize;
		this.mnZSize = zSize;
		this.mrPersistence = persistence;
		for (int i = 0; i < octaveCount; i++)
		{
			this.mOctaves[i] = new PerlinOctaveCache(i, this.mnZoomX, this.mnZoomY, this.mnZoomZ, this.mnXSize, this.mnYSize, this.mnZSize, seed);
		}
	}

	/// <summary>
	/// Same as the single-zoom form, but it sets mMethod to 1, stores the offset and allocates
	/// maPrevDensity alongside maData.
	/// </summary>
	public PerlinCacheInstance(int xSize, int ySize, int zSize, int octaveCount, float persistence, int zoom, int seed, float offset)
	{
		this.mMethod = (byte)1;
		this.maData = new float[xSize, ySize, zSize];
		this.maPrevDensity = new float[xSize, ySize, zSize];
		this.mnOctaveCount = octaveCount;
		this.mnZoomX = zoom;
		this.mnZoomY = zoom;
		this.mnZoomZ = zoom;
		this.mOctaves = new PerlinOctaveCache[octaveCount];
		this.mnXSize = xSize;
		this.mnYSize = ySize;
		this.mnZSize = zSize;
		this.mrPersistence = persistence;
		this.mrOffset = offset;
		for (int i = 0; i < octaveCount; i++)
		{
			this.mOctaves[i] = new PerlinOctaveCache(i, this.mnZoomX, this.mnZoomY, this.mnZoomZ, this.mnXSize, this.mnYSize, this.mnZSize, seed);
		}
	}

	public PerlinCacheInstance(int xSize, int ySize, int zSize, int octaveCount, float persistence, int zoomX, int zoomY, int zoomZ, int seed, float offset)
	{
		this.mMethod = (byte)1;
		this.maData = new float[xSize, ySize, zSize];
		this.maPrevDensity = new float[xSize, ySize, zSize];
		this.mnOctaveCount = octaveCount;
		this.mnZoomX = zoomX;
		this.mnZoomY = zoomY;
		this.mnZoomZ = zoomZ;
		this.mOctaves = new PerlinOctaveCache[octaveCount];
		this.mnXSize = xSize;
		this.mnYSize = ySize;
		this.mnZSize = zSize;
		this.mrPersistence = persistence;
		this.mrOffset = offset;
		for (int i = 0; i < octaveCount; i++)
		{
			this.mOctaves[i] = new PerlinOctaveCache(i, this.mnZoomX, this.mnZoomY, this.mnZoomZ, this.mnXSize, this.mnYSize, this.mnZSize, seed);
		}
	}

	/// <summary>
	/// Each octave recomputes its own lattice window from the node position, so every octave must
	/// be generated for the same node before any is read. The order among octaves does not matter.
	/// </summary>
	public void Generate(int nodeX, int nodeY, int nodeZ)
	{
		for (int i = 0; i < this.mnOctaveCount; i++)
		{
			this.mOctaves[i].Generate(nodeX, nodeY, nodeZ);
		}
	}
}
