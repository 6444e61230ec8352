/// <summary>
/// Byte codes for the Perlin methods, Standard 0 and RidgedMF 1, kept as constants rather than enum
/// members.
/// </summary>
public struct ePerlinMethods
{
  public const byte Standard = 0;
  public const byte RidgedMF = 1;
}
