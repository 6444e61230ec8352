/// <summary>
/// Values of the minecart control block (539); they match MinecartStation's BOOST, UNLOAD and
/// LOAD values.
/// </summary>
public enum eMinecartControlState
{
	eBoost = 2,
	eUnload = 3,
	eLoad = 4,
}
