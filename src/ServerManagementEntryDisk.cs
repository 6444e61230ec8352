/// <summary>
/// Stores a server entry's name, host and client mod settings.
/// </summary>
public class ServerManagementEntryDisk
{
	public string Name;

	public string Host;

	public ModSettings ClientModSettings;
}
