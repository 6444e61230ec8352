/*
 * Keeps a held-tool model in step with the weapon chosen in WeaponSelectScript. Each frame it
 * compares the shared static weapon and MK2 flag with copies kept here. Only when one changes does
 * it work out whether the renderer shows, which material the cog variant wears and which selection
 * glow is lit. The renderer is touched only when visibility actually flips.
 */
using System.Security.Cryptography;
using Ionic.Zip;
using UnityEngine;

public class CogScript : MonoBehaviour
{
	private GameObject T1_Glow;

	private GameObject T2_Glow;

	public Material BuildMaterial;

	public Material ScanMaterial;

	public Material PaintMaterial;

	public bool IsCogs;

	/// <summary>
	/// The last weapon and MK2 state seen here; comparing against them limits the material and glow
	/// work to frames where the selection changed.
	/// </summary>
	private eWeaponType meWeapon;

	private bool mbHadMK2;

	private bool mbRendererEnabled;

	private void Start()
	{
		mbRendererEnabled = true;
		if (IsCogs)
		{
			T1_Glow = base.transform.Search("SelectionGlow_T1").gameObject;
			T2_Glow = base.transform.Search("SelectionGlow_T2").gameObject;
		}
	}

	private void Update()
	{
		bool lbVisible = mbRendererEnabled;
		if (meWeapon != WeaponSelectScript.meActiveWeapon || mbHadMK2 != WeaponSelectScript.mbHadMK2Gun)
		{
			meWeapon = WeaponSelectScript.meActiveWeapon;
			mbHadMK2 = WeaponSelectScript.mbHadMK2Gun;
			// eNone and eRayGun hide the model and the other listed weapons show it; a weapon not
			// listed keeps whatever visibility it already had.
			if (meWeapon == eWeaponType.eNone)
			{
				lbVisible = false;
			}
			if (meWeapon == eWeaponType.eTutorialNone)
			{
				lbVisible = true;
			}
			if (meWeapon == eWeaponType.eLaserDrill)
			{
				lbVisible = true;
			}
			if (meWeapon == eWeaponType.eWeatherStaff)
			{
				lbVisible = true;
			}
			if (meWeapon == eWeaponType.ePaintGun)
			{
				lbVisible = true;
			}
			if (meWeapon == eWeaponType.eHandheldScanner)
			{
				lbVisible = true;
			}
			if (meWeapon == eWeaponType.eRayGun)
			{
				lbVisible = false;
			}
			if (IsCogs)
			{
				if (meWeapon == eWeaponType.eNone)
				{
					GetComponent<Renderer>().material = BuildMaterial;
				}
				if (meWeapon == eWeaponType.eTutorialNone)
				{
					GetComponent<Renderer>().material = BuildMaterial;
				}
				if (meWeapon == eWeaponType.eLaserDrill)
				{
					GetComponent<Renderer>().material = BuildMaterial;
				}
				if (meWeapon == eWeaponType.eWeatherStaff)
				{
					GetComponent<Renderer>().material = BuildMaterial;
				}
				if (meWeapon == eWeaponType.ePaintGun)
				{
					GetComponent<Renderer>().material = PaintMaterial;
				}
				if (meWeapon == eWeaponType.eHandheldScanner)
				{
					GetComponent<Renderer>().material = ScanMaterial;
				}
				if (meWeapon == eWeaponType.eRayGun)
				{
					GetComponent<Renderer>().material = BuildMaterial;
				}
				// The drill lights T2 with the MK2 gun and T1 without; every other weapon turns
				// both off. Both glows are looked up in Start only when IsCogs is set.
				if (meWeapon == eWeaponType.eLaserDrill)
				{
					if (WeaponSelectScript.mbHadMK2Gun)
					{
						T1_Glow.SetActive(false);
						T2_Glow.SetActive(true);
					}
					else
					{
						T1_Glow.SetActive(true);
						T2_Glow.SetActive(false);
					}
				}
				else
				{
					T1_Glow.SetActive(false);
					T2_Glow.SetActive(false);
				}
			}
		}
		if (mbRendererEnabled != lbVisible)
		{
			mbRendererEnabled = lbVisible;
			GetComponent<Renderer>().enabled = mbRendererEnabled;
		}
	}
}
