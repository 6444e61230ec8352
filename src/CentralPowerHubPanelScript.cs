/*
 * Runs the Central Power Hub panel: Update fills the suit and hub power bars, the fuel icon and a
 * status label from the selected hub, and static methods move power and fuel between a player and
 * a hub. Buttons call those methods locally, and a client then sends matching interface commands
 * that HandleNetworkCommand replays on the server for the sending player. Each method first
 * redirects a non-centre hub to its linked centre. Only the local player's inventory or suit power
 * is touched, so a server applying a remote player's command changes the hub alone.
 */
using System.Xml.Serialization;
using Ionic.Zip;
using UnityEngine;

public class CentralPowerHubPanelScript : MonoBehaviour
{
	public const string InterfaceName = "CentralPowerHubPanel";

	public const string InterfaceBurnResource = "BurnResource";

	public const string InterfaceAddPower = "AddPower";

	public const string InterfaceTakePower = "TakePower";

	private UISprite HubPowerBar;

	private UISprite SuitPowerBar;

	private UILabel CPHLabel;

	private UISprite ResourceSprite;

	public CentralPowerHub mSelectedHub;

	public static CentralPowerHubPanelScript instance;

	private void Start()
	{
		// Registers the instance that the burn button and BurnResource read mSelectedHub from; the
		// four named UI objects must exist when Start runs.
		CentralPowerHubPanelScript.instance = this;
		this.HubPowerBar = GameObject.Find("Hub_Power_Level").GetComponent<UISprite>();
		this.SuitPowerBar = GameObject.Find("Suit_Power_Level").GetComponent<UISprite>();
		this.CPHLabel = GameObject.Find("CPH_InfoLabel").GetComponent<UILabel>();
		this.ResourceSprite = GameObject.Find("ResourceSprite").GetComponent<UISprite>();
	}

	private void Update()
	{
		if (this.mSelectedHub == null)
		{
			Debug.LogError("CentralPowerHubPanelScript not linked against CentralPowerHub?");
			return;
		}
		this.SuitPowerBar.fillAmount = SurvivalPowerPanel.mrNormalisedPower;
		this.HubPowerBar.fillAmount = this.mSelectedHub.mrNormalisedPower;
		// The icon name is only refreshed while normalised consumption is above 0.95; below that
		// the last icon stays and only its fill changes.
		if (this.mSelectedHub.mrNormalisedMaterialConsumption > 0.95f)
		{
			this.ResourceSprite.spriteName = this.mSelectedHub.ConsumableIconName;
		}
		this.ResourceSprite.fillAmount = this.mSelectedHub.mrNormalisedMaterialConsumption;
		if (this.mSelectedHub.mrTimeLeftToConsumeMaterial <= 0f)
		{
			if (this.mSelectedHub.mrNormalisedPower > 0.5f)
			{
				this.CPHLabel.text = "CPH Idling as all attached\npower is full!";
			}
			else
			{
				this.CPHLabel.text = "Needs resources. Attach a\nStorage Hopper to automate.";
			}
		}
		else
		{
			// F0 rounds to whole numbers, so 12.6 seconds left shows as 13s.
			this.CPHLabel.text = string.Concat(new string[]
			{
				"Burning ",
				this.mSelectedHub.ConsumableName,
				" for ",
				this.mSelectedHub.mrTimeLeftToConsumeMaterial.ToString("F0"),
				"s\n",
				this.mSelectedHub.mrCaloriesLeftToConsume.ToString("F0"),
				" left."
			});
		}
	}

	public static bool BurnResource(Player player, CentralPowerHub cph, ushort lType)
	{
		if (!cph.mbIsCenter)
		{
			cph = cph.mLinkedCenter;
			if (cph == null)
			{
				return false;
			}
		}
		// The inventory is only charged for the local player; a server handling a remote player's
		// command adds the resource without removing anything here.
		if (player == WorldScript.mLocalPlayer && !player.mInventory.AttemptToRemove(lType, TerrainData.GetDefaultValue(lType), 1))
		{
			return false;
		}
		cph.AddResourceToConsume(lType);
		if (!WorldScript.mbIsServer)
		{
			NetworkManager.instance.SendInterfaceCommand("CentralPowerHubPanel", "BurnResource", lType.ToString(), null, CentralPowerHubPanelScript.instance.mSelectedHub, 0f);
		}
		return true;
	}

	public static bool AddPower(Player player, CentralPowerHub cph, float period)
	{
		if (!cph.mbIsCenter)
		{
			cph = cph.mLinkedCenter;
			if (cph == null)
			{
				return false;
			}
		}
		// At 60 per second, a 0.5 s period asks for 30, cut to the hub's remaining capacity and
		// then, for the local player, to the suit's current power.
		float lrPowerToAdd = 60f * period;
		if (cph.mrRemainingCapacity < lrPowerToAdd)
		{
			lrPowerToAdd = cph.mrRemainingCapacity;
		}
		if (player == WorldScript.mLocalPlayer && SurvivalPowerPanel.mrSuitPower < lrPowerToAdd)
		{
			lrPowerToAdd = SurvivalPowerPanel.mrSuitPower;
		}
		if (lrPowerToAdd > 0f)
		{
			cph.mrCurrentPower += lrPowerToAdd;
			if (player == WorldScript.mLocalPlayer)
			{
				SurvivalPowerPanel.mrSuitPower -= lrPowerToAdd;
			}
			cph.MarkDirtyDelayed();
			return true;
		}
		return false;
	}

	public static bool TakePower(Player player, CentralPowerHub cph, float period)
	{
		if (!cph.mbIsCenter)
		{
			cph = cph.mLinkedCenter;
			if (cph == null)
			{
				return false;
			}
		}
		// At 120 per second, a 0.25 s period asks for 30, cut to the hub's stored power and then,
		// for the local player, to the suit's free capacity.
		float lrPowerToTake = 120f * period;
		if (cph.mrCurrentPower < lrPowerToTake)
		{
			lrPowerToTake = cph.mrCurrentPower;
		}
		if (player == WorldScript.mLocalPlayer && SurvivalPowerPanel.mrSuitFreeCapacity < lrPowerToTake)
		{
			lrPowerToTake = SurvivalPowerPanel.mrSuitFreeCapacity;
		}
		if (lrPowerToTake > 0f)
		{
			cph.mrCurrentPower -= lrPowerToTake;
			if (player == WorldScript.mLocalPlayer)
			{
				SurvivalPowerPanel.mrSuitPower += lrPowerToTake;
			}
			cph.MarkDirtyDelayed();
			return true;
		}
		return false;
	}

	public static NetworkInterfaceResponse HandleNetworkCommand(Player player, NetworkInterfaceCommand nic)
	{
		CentralPowerHub centralPowerHub = nic.target as CentralPowerHub;
		if (centralPowerHub != null)
		{
			// Clamping caps each command at one second of transfer, e.g. a holdPeriod of 2.5
			// applies as 1 and a negative one as 0.
			float holdPeriod = Mathf.Clamp(nic.holdPeriod, 0f, 1f);
			switch (nic.command)
			{
				case InterfaceBurnResource:
					ushort lType;
					// A payload that doesn't parse as a ushort is ignored.
					if (ushort.TryParse(nic.payload, out lType))
					{
						CentralPowerHubPanelScript.BurnResource(player, centralPowerHub, lType);
					}
					break;
				case InterfaceAddPower:
					CentralPowerHubPanelScript.AddPower(player, centralPowerHub, holdPeriod);
					break;
				case InterfaceTakePower:
					CentralPowerHubPanelScript.TakePower(player, centralPowerHub, holdPeriod);
					break;
			}
		}
		// The response is built even when the target is not a hub, with a null entity.
		return new NetworkInterfaceResponse
		{
			entity = centralPowerHub,
			inventory = player.mInventory
		};
	}
}
