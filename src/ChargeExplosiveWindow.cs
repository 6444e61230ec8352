/*
 * Lights a charge's fuse from its panel: the fuse is lit locally first, and a client then forwards
 * the command by name to the server. There, HandleNetworkCommand reruns LightFuse, which does not
 * resend because the server flag is set.
 */
using UnityEngine;

public abstract class ChargeExplosiveWindow
{
	public const string InterfaceName                = "ChargeExplosiveWindow";
	public const string InterfaceLightFuse           = "LightFuse";

	public static void LightFuse(ChargeExplosive explosive)
	{
		explosive.LightFuse();
		if(!WorldScript.mbIsServer)
			NetworkManager.instance.SendInterfaceCommand(InterfaceName, InterfaceLightFuse, null, null, explosive, 0f);
	}
	
	public static NetworkInterfaceResponse HandleNetworkCommand(Player player, NetworkInterfaceCommand nic) 
	{
		ChargeExplosive charge = (nic.target as ChargeExplosive);

		switch(nic.command)
		{
			case InterfaceLightFuse:
				LightFuse (charge);
				break;
		}
		
		return new NetworkInterfaceResponse
		{
			entity = charge
		};
		
	}
}
