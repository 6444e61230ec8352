/*
 * Update builds a new Weapon while Space or keypad Enter is held, then shows it in two ways.
 * GeneratePanel writes the weapon's numbers, part names, item levels and quality colours into
 * labels and sprites found by name under WeaponPanel. GenerateWeaponPreview randomly shows or
 * hides detail parts, picks one clip, barrel, scope and stock model from each array, and tints
 * everything by quality. Both methods rely on the panel reference and the model arrays being
 * filled, and lniLvl carries the level for the next weapon.
 */
using UnityEngine;

public class WeaponUIManager : MonoBehaviour {

  GameObject WeaponPanel;
  GameObject [] maDetail;
  GameObject [] maClips;
  GameObject [] maBarrels;
  GameObject [] maScopes;
  GameObject [] maStocks;
  /// <summary>
  /// This is the level passed to each new Weapon. Only the Space branch increments it.
  /// </summary>
  int lniLvl;
  
  // Use this for initialization
  void Start () {
    Destroy (this);
  }
  // Update is called once per frame
  void Update () {
    // GetKey is true on every frame the key is held, so holding Space generates a new weapon each
    // frame with a rising level.
    if(Input.GetKey (KeyCode.Space))
    {
      Weapon lWeapon = new Weapon(lniLvl);
      GeneratePanel (lWeapon);
      GenerateWeaponPreview (lWeapon);
      lniLvl++;
    }
    // Enter regenerates at the current level without incrementing it. If both keys are held in the
    // same frame, Space has already advanced the level, so this second weapon uses the new value.
    if(Input.GetKey (KeyCode.KeypadEnter))
    {
      Weapon lWeapon = new Weapon(lniLvl);
      GeneratePanel (lWeapon);
      GenerateWeaponPreview (lWeapon);
    }
  }

  void SetColour(GameObject lObject, Color lCol)
  {
    // GetComponentsInChildren also returns a Renderer on lObject itself, so the root and every
    // child mesh receive the same colour.
    Renderer[] laMods = lObject.GetComponentsInChildren<Renderer>();
    for(int lni = 0; lni < laMods.Length;lni++)
    {
      laMods[lni].material.color =lCol;
    }
  }
  void GenerateWeaponPreview(Weapon lWeapon)
  {
    for(int i = 0; i < maDetail.Length;i++)
    {
      // The integer Range gives 0 to 99, so each detail part shows with even odds; it is coloured
      // whether or not it ends up visible.
      if(Random.Range (0,100) < 50)
      {
        maDetail[i].SetActive (true);
      }
      else
      {
        maDetail[i].SetActive (false);
      }
      SetColour(maDetail[i].gameObject,lWeapon.GetColourFromQuality(lWeapon.meQuality));
    }
    
    // The integer Range excludes its upper bound, so the index always lands in the array. An empty
    // array still yields 0, which makes the access after the loop throw.
    int lClipIndex = Random.Range (0,maClips.Length);
    for(int i = 0; i < maClips.Length;i++)
    {
      maClips[i].SetActive (false);
    }
    // Hiding every option before enabling the chosen one leaves exactly one clip visible, however
    // many were shown before.
    maClips[lClipIndex].SetActive (true);
    
    // Clip, scope and stock tint only their own Renderer, while the barrel goes through SetColour
    // and so colours its children too.
    maClips[lClipIndex].GetComponent<Renderer>().material.color = lWeapon.GetColourFromQuality (lWeapon.mClip.meQuality);
    
    int lBarrelIndex = Random.Range (0,maBarrels.Length);
    for(int i = 0; i < maBarrels.Length;i++)
    {
      maBarrels[i].SetActive (false);
    }
    maBarrels[lBarrelIndex].SetActive (true);
    
    SetColour(maBarrels[lBarrelIndex],lWeapon.GetColourFromQuality(lWeapon.mBarrel.meQuality));
    int lScopeIndex = Random.Range (0,maScopes.Length);
    for(int i = 0; i < maScopes.Length;i++)
    {
      maScopes[i].SetActive (false);
    }
    maScopes[lScopeIndex].SetActive (true);
    maScopes[lScopeIndex].GetComponent<Renderer>().material.color = lWeapon.GetColourFromQuality(lWeapon.mScope.meQuality);
    int lStockIndex = Random.Range (0,maStocks.Length);
    for(int i = 0; i < maStocks.Length;i++)
    {
      maStocks[i].SetActive (false);
    }
    maStocks[lStockIndex].SetActive (true);
    maStocks[lStockIndex].GetComponent<Renderer>().material.color = lWeapon.GetColourFromQuality(lWeapon.mStock.meQuality);
    // The body, fore stock and grip take the weapon's overall quality colour, while the muzzle
    // follows the barrel's quality.
    WeaponPanel.transform.Search ("Lo_Body").gameObject.GetComponent<Renderer>().material.color =lWeapon.GetColourFromQuality(lWeapon.meQuality);
    WeaponPanel.transform.Search ("Lo_ForeStock").gameObject.GetComponent<Renderer>().material.color =lWeapon.GetColourFromQuality(lWeapon.meQuality);
    WeaponPanel.transform.Search ("Lo_Grip").gameObject.GetComponent<Renderer>().material.color = lWeapon.GetColourFromQuality(lWeapon.meQuality);
    WeaponPanel.transform.Search ("Lo_Muzzle").gameObject.GetComponent<Renderer>().material.color = lWeapon.GetColourFromQuality(lWeapon.mBarrel.meQuality);
  }
  void GeneratePanel(Weapon lWeapon)
  {

    WeaponPanel.transform.Search("Gun DPS Label").GetComponent<UILabel> ().text = lWeapon.mrDPS.ToString ("F0");
    float lrDPM = lWeapon.mrDPM;
    string lDPMStr = lrDPM.ToString ("F0");
    // Values above 1000 are shown in thousands with one decimal, so 2500 becomes "2.5k"; exactly
    // 1000 stays "1000".
    if(lrDPM > 1000)
    {
      lrDPM/= 1000;
      lDPMStr = lrDPM.ToString ("F1") + "k";
    }
    WeaponPanel.transform.Search("Gun DPM Label").GetComponent<UILabel> ().text = lDPMStr;
    WeaponPanel.transform.Search("Gun Name").GetComponent<UILabel> ().text = lWeapon.mName;
    WeaponPanel.transform.Search("Gun Name").GetComponent<UILabel> ().color = lWeapon.GetColourFromQuality (lWeapon.meQuality);
    // The result reads "Level", the level, the quality enum name and the gun type, separated by
    // spaces.
    WeaponPanel.transform.Search("Gun Quality").GetComponent<UILabel> ().text = "Level " + lWeapon.mniLvL + " " + lWeapon.meQuality.ToString () + " " + lWeapon.mGunType;
    
    WeaponPanel.transform.Search("Gun Barrel Label").GetComponent<UILabel> ().text = lWeapon.mBarrel.mName;
    WeaponPanel.transform.Search("Gun Clip Label").GetComponent<UILabel> ().text = lWeapon.mClip.mName;
    WeaponPanel.transform.Search("Gun FiringMech Label").GetComponent<UILabel> ().text = lWeapon.mFiringMech.mName;
    WeaponPanel.transform.Search("Gun Scope Label").GetComponent<UILabel> ().text = lWeapon.mScope.mName;
    WeaponPanel.transform.Search("Gun Stock Label").GetComponent<UILabel> ().text = lWeapon.mStock.mName;
    
    WeaponPanel.transform.Search("Gun Barrel Label iLVL").GetComponent<UILabel> ().text = lWeapon.mBarrel.miLvl.ToString ();
    WeaponPanel.transform.Search("Gun Clip Label iLVL").GetComponent<UILabel> ().text = lWeapon.mClip.miLvl.ToString ();
    WeaponPanel.transform.Search("Gun FiringMech Label iLVL").GetComponent<UILabel> ().text = lWeapon.mFiringMech.miLvl.ToString ();
    WeaponPanel.transform.Search("Gun Scope Label iLVL").GetComponent<UILabel> ().text = lWeapon.mScope.miLvl.ToString ();
    WeaponPanel.transform.Search("Gun Stock Label iLVL").GetComponent<UILabel> ().text = lWeapon.mStock.miLvl.ToString ();
    
    WeaponPanel.transform.Search("Gun Barrel Label").GetComponent<UILabel> ().color = lWeapon.GetColourFromQuality(lWeapon.mBarrel.meQuality);
    WeaponPanel.transform.Search("Gun Clip Label").GetComponent<UILabel> ().color = lWeapon.GetColourFromQuality(lWeapon.mClip.meQuality);
    WeaponPanel.transform.Search("Gun FiringMech Label").GetComponent<UILabel> ().color = lWeapon.GetColourFromQuality(lWeapon.mFiringMech.meQuality);
    WeaponPanel.transform.Search("Gun Scope Label").GetComponent<UILabel> ().color = lWeapon.GetColourFromQuality(lWeapon.mScope.meQuality);
    WeaponPanel.transform.Search("Gun Stock Label").GetComponent<UILabel> ().color = lWeapon.GetColourFromQuality(lWeapon.mStock.meQuality);
    
    string lStr = string.Empty;
    lStr = lWeapon.mrTotalMinDamage.ToString ("F0") + " - " + lWeapon.mrTotalMaxDamage.ToString ("F0");
    WeaponPanel.transform.Search("Gun Damage Label").GetComponent<UILabel> ().text = lStr;
    
    WeaponPanel.transform.Search("Gun Barrel Label Detail").GetComponent<UILabel> ().text = "Range: " + lWeapon.mBarrel.mrEffectiveRange.ToString ("F0");
    // A rate above 1 is shown as a delay with two decimals. A smaller rate is inverted into shots
    // per second, so 0.25 becomes 1 / 0.25 = 4 and shows as "4.0 shots/sec ".
    if(lWeapon.mFiringMech.mrFiringRate > 1)
    {
      
      WeaponPanel.transform.Search("Gun FiringMech Label Detail").GetComponent<UILabel> ().text = " Shot Delay:" + lWeapon.mFiringMech.mrFiringRate.ToString ("F2");
    }
    else
    {
      WeaponPanel.transform.Search("Gun FiringMech Label Detail").GetComponent<UILabel> ().text = (1/lWeapon.mFiringMech.mrFiringRate).ToString("F1")  + " shots/sec ";
    }
    WeaponPanel.transform.Search("Gun Scope Label Detail").GetComponent<UILabel> ().text = "Spread: " + lWeapon.mScope.mrMinBloom.ToString ("F0");
    // The displayed percentage is the sum of the stock's two recoil values, rounded to a whole
    // number.
    float lRecoil = lWeapon.mStock.mrRecoilReduction + lWeapon.mStock.mrRecoilSupression;
    WeaponPanel.transform.Search("Gun Stock Label Detail").GetComponent<UILabel> ().text = "Recoil Reduction: " + lRecoil.ToString ("F0") + "%";
    WeaponPanel.transform.Search("Gun Clip Label Detail").GetComponent<UILabel> ().text = "Max Charge: " + lWeapon.mClip.mnAmmoPerClip;
    WeaponPanel.transform.Search("Gun Battery Charge Detail").GetComponent<UILabel> ().text = "Charge Rate: " + lWeapon.mClip.mrChargeRate.ToString("F2");
    
    // Exactly eight socket sprites are updated, so maSockets needs at least eight entries. Locked
    // sockets show grey, empty ones white, and any other type stays red.
    for(int lni = 0; lni < 8;lni++)
    {
      string lStrSock = "Mod Socket " + lni.ToString ();
      Color lCol = Color.red;
      if(lWeapon.maSockets[lni].meType ==  global::ModSocket.eType.eLocked)
        lCol = Color.gray;
      if(lWeapon.maSockets[lni].meType ==  global::ModSocket.eType.eEmpty)
        lCol = Color.white;
      WeaponPanel.transform.Search(lStrSock).GetComponent<UISprite> ().color = lCol;
    }
    
    
  }
}
