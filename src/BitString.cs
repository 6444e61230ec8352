/// <summary>
/// Pairs an integer value with a length, both public fields.
/// </summary>
class BitString
{
    public int val;
    public int len;
}
