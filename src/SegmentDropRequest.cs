/// <summary>
/// Queued request asking the manager thread to remove segment from frustrum.
/// </summary>
public class SegmentDropRequest 
{
	public MachineFrustrum frustrum;
	public Segment segment;
}
