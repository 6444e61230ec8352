/*
 * Chooses which device drives movement and looking by comparing each call's raw readings with the
 * previous call's, kept in static fields shared by all callers. The preference switches only when
 * a device's readings change by more than 0.01 between calls, so a device held steady keeps
 * control until another moves. The returned MovementInput carries the chosen device and its
 * values.
 */
using UnityEngine;

public class InputManager
{
	private static float lastLookMouseHorzRaw;
	private static float lastLookMouseVertRaw;
	private static float lastLookPadHorzRaw;
	private static float lastLookPadVertRaw;
	private static eMovementInputSource preferredLookInputDevice;
    private static bool initialLookRawValuesSet = false;

    private static bool initialMoveRawValuesSet = false;
    private static float lastMoveKeysHorzRaw;
	private static float lastMoveKeysVertRaw;
    private static float lastMovePadHorzRaw;
	private static float lastMovePadVertRaw;
	private static eMovementInputSource preferredMoveInputDevice;

	public static MovementInput GetMovement()
	{
		float moveKeysHorzRaw = Input.GetAxisRaw("HorizontalKeys");
		float moveKeysVertRaw = Input.GetAxisRaw("VerticalKeys");
		float movePadHorzRaw = Input.GetAxisRaw("HorizontalPad");
		float movePadVertRaw = Input.GetAxisRaw("VerticalPad");

		// The first call only records a baseline; the preference keeps its enum default until a
		// change is seen.
		if (initialMoveRawValuesSet)
		{
			bool currPadDeviceActive = Mathf.Abs(movePadVertRaw - lastMovePadVertRaw) > 0.01 || Mathf.Abs(movePadHorzRaw - lastMovePadHorzRaw) > 0.01;
			bool currKeysDeviceActive = Mathf.Abs(moveKeysVertRaw - lastMoveKeysVertRaw) > 0.01 || Mathf.Abs(moveKeysHorzRaw - lastMoveKeysHorzRaw) > 0.01;
			
			// Keys are checked last, so they win if both changed. A pad stick moved from 0 to 0.5
			// changes by 0.5 and selects the pad; held at 0.5 it shows no change, and the pad
			// stays preferred until keys move.
			if (currPadDeviceActive)
				preferredMoveInputDevice = eMovementInputSource.ePad;
			if (currKeysDeviceActive)
				preferredMoveInputDevice = eMovementInputSource.eKeys;
		}

		lastMoveKeysVertRaw = moveKeysVertRaw;
		lastMoveKeysHorzRaw = moveKeysHorzRaw;
		lastMovePadVertRaw = movePadVertRaw;
		lastMovePadHorzRaw = movePadHorzRaw;

		initialMoveRawValuesSet = true;

		MovementInput retMovement = new MovementInput();
		retMovement.Source = preferredMoveInputDevice;

		// If the preferred device is neither keys nor pad, both axes stay 0.
		if (preferredMoveInputDevice == eMovementInputSource.eKeys)
		{
			retMovement.Vertical = moveKeysVertRaw;
			retMovement.Horizontal = moveKeysHorzRaw;
		}

		if (preferredMoveInputDevice == eMovementInputSource.ePad)
		{
			retMovement.Vertical = movePadVertRaw;
			retMovement.Horizontal = movePadHorzRaw;
		}

		return retMovement;
	}

	public static MovementInput GetLook(bool invertMouse)
	{
		float lookMouseHorzRaw = Input.GetAxisRaw("Mouse X");
		float lookMouseVertRaw = Input.GetAxis("Mouse Y");
		float lookPadHorzRaw = Input.GetAxisRaw("Xbox 360 Pad Right Stick X");
		float lookPadVertRaw = Input.GetAxisRaw("Xbox 360 Pad Right Stick Y");

		if (initialLookRawValuesSet)
		{
			bool currPadDeviceActive = Mathf.Abs(lookPadHorzRaw - lastLookPadHorzRaw) > 0.01 || Mathf.Abs(lookPadVertRaw - lastLookPadVertRaw) > 0.01;
			bool currMouseDeviceActive = Mathf.Abs(lookMouseHorzRaw - lastLookMouseHorzRaw) > 0.01 || Mathf.Abs(lookMouseVertRaw - lastLookMouseVertRaw) > 0.01;

			if (currPadDeviceActive)
				preferredLookInputDevice = eMovementInputSource.ePad;
			// Mouse is checked last and wins when both devices changed, as keys do for movement.
			if (currMouseDeviceActive)
				preferredLookInputDevice = eMovementInputSource.eMouse;
		}

		lastLookMouseHorzRaw = lookMouseHorzRaw;
		lastLookMouseVertRaw = lookMouseVertRaw;
		lastLookPadHorzRaw = lookPadHorzRaw;
		lastLookPadVertRaw = lookPadVertRaw;

        initialLookRawValuesSet = true;

		MovementInput retLook = new MovementInput();
		retLook.Source = preferredLookInputDevice;
		
		if (preferredLookInputDevice == eMovementInputSource.eMouse)
		{
			retLook.Horizontal = lookMouseHorzRaw;
			retLook.Vertical = lookMouseVertRaw;
		}

		if (preferredLookInputDevice == eMovementInputSource.ePad)
		{
			retLook.Horizontal = lookPadHorzRaw;
			retLook.Vertical = lookPadVertRaw;
		}

		return retLook;
	}

}


/// <summary>
/// Result holder filled by both InputManager methods; axes left unset stay 0.
/// </summary>
public class MovementInput
{
	public eMovementInputSource Source;
	public float Vertical;
	public float Horizontal;
}
