/// <summary>
/// Queued request to add the segment at x, y, z to frustrum.
/// </summary>
public class SegmentCreationRequest
{
	public MachineFrustrum frustrum;
	public long x;
	public long y;
	public long z;
}
