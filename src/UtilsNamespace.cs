namespace Assets.Scripts.Utils
{
	/// <summary>
	/// ModManagementPanelScript imports this namespace but every type it uses is declared
	/// elsewhere; this type only makes the namespace exist.
	/// </summary>
	internal static class UtilsNamespace
	{
	}
}
