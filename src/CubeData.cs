/// <summary>
/// Per-cube flags and value, plus separate byte light levels for sun, torch and lava.
/// </summary>
public struct CubeData {
    public byte meFlags;
    public ushort mValue;
    public byte mSunLightLevel;
    public byte mTorchLightLevel;
    public byte mLavaLightLevel;
}
