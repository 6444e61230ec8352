/*
 * Members number from zero in order, so adding one mid-list shifts eTutorialNone (6) and
 * eBlockEditor (7).
 */
using UnityEngine;

// Handheld weapon types
public enum eWeaponType
{
	eNone,
	eLaserDrill,
	eWeatherStaff,
	ePaintGun,
	eHandheldScanner,
	eRayGun,
  eTutorialNone,
	eBlockEditor,
}
