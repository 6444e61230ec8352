/*
 * Applies cosmetic materials to a networked player's model. It sets a helmet material on two
 * helmet objects, a head material chosen by gender ID, a body skin across three LOD renderers, and
 * a glow value through a property block. Awake must run first: it sizes the body-skin cache and
 * publishes the skin and helmet counts in static fields. The static permission check reads those
 * counts and the prefab's skin names, then matches name substrings against ownership flags. The
 * helmet, gender and non-negative skin assigns remember the last ID applied, so repeat calls skip
 * the renderer work.
 */
using UnityEngine;

public class NetworkPlayerSkin : MonoBehaviour
{
    public Material[] HelmetMats;
    /// <summary>
    /// Lazily filled cache of loaded body materials, indexed like SkinNames; entries stay null
    /// until first requested.
    /// </summary>
    Material[] BodySkin;

    public string[] SkinNames;
    public string[] FriendlySkinNames;
    public string[] LockedDescription;
    public string[] UnlockedDescription;

    public Material Male_Head;
    public Material Female_Head;
    public Material Alien_Head;

    public GameObject Helmet_High;
    public GameObject Helmet_Low;

    /// <summary>
    /// -1 means no helmet applied yet, so the first assignment of any valid ID goes through.
    /// </summary>
    public int mnCurrentHelmet = -1;
    [HideInInspector] public int mnCurrentGender = -1;
    [HideInInspector] public int mnCurrentSkin = -1;
    private float mrGlow = -1f;

    MaterialPropertyBlock mMPB;

    /// <summary>
    /// Set by Awake; while still -1, CheckSkinPermissions rejects every ID, because any ID of 0 or
    /// more is &gt;= -1.
    /// </summary>
    public static int NUM_SKINS = -1;
    public static int NUM_HELMETS = -1;

    public void AssignHelmetSkinID(int lnID)
    {
        if (lnID == -1)
        {
            // Random.Range with int arguments excludes the upper bound, so with 4 helmet materials
            // this picks 0 to 3.
            lnID = UnityEngine.Random.Range(0, HelmetMats.Length);
        }

        if (lnID == mnCurrentHelmet) return;

        mnCurrentHelmet = lnID;

        // Both helmet detail levels get the same material, so switching between them keeps the
        // same look.
        Helmet_High.GetComponent<Renderer>().material = HelmetMats[lnID];
        Helmet_Low.GetComponent<Renderer>().material = HelmetMats[lnID];
    }

    public void AssignGender(int lnID)
    {
        // The equality test runs before the -1 test, so -1 returns early whether or not a gender
        // is set.
        if (mnCurrentGender == lnID) return;
        if (lnID == -1) return;  //Check for invalidity!

        Material GenderMat = null;

        // IDs outside 0 to 2 leave GenderMat null and trigger the error log below.
        if (lnID == 0) GenderMat = Male_Head;
        else if (lnID == 1) GenderMat = Female_Head;
        else if (lnID == 2) GenderMat = Alien_Head;

        if (GenderMat == null) Debug.LogError("Error, couldn't assign gender " + lnID);

        transform.Search("space_01_LOD0_head").GetComponent<Renderer>().material = GenderMat;

        Renderer NakedRenderer = transform.Search("space_01_LOD0").GetComponent<Renderer>();

        // Renderer.materials returns a copy of the array, so the edited array must be assigned
        // back; on LOD0, slot 1 holds the head material and slot 0 the body skin.
        Material[] NakedMats = NakedRenderer.materials;
        NakedMats[1] = GenderMat;
        NakedRenderer.materials = NakedMats;

        mnCurrentGender = lnID;

        Debug.Log("Assigned Gender " + lnID + " to NetworkPlayerSkin!");
    }

    void Awake()
    {
        mMPB = new MaterialPropertyBlock();

        BodySkin = new Material[SkinNames.Length];

        NUM_SKINS = SkinNames.Length;
        NUM_HELMETS = HelmetMats.Length;
    }

    public void AssignSkin(int lnID)
    {

        Material mat = null;
        if (lnID == -1)
        {
            // -1 selects a shared fallback material, loaded on every call rather than cached, and
            // resets mnCurrentSkin so a later real ID is applied again.
            mat = Resources.Load("PlayerSkins/Memory Saver Mat") as Material;
            mnCurrentSkin = lnID;
        }
        else
        {
            if (lnID == mnCurrentSkin) return;

            Debug.Log("Assigning skin " + lnID + " of " + BodySkin.Length + " with name " + SkinNames[lnID]);
            mnCurrentSkin = lnID;
            // Each skin is loaded from Resources at most once per component; later calls with the
            // same ID reuse the cached entry.
            if (BodySkin[lnID] == null) BodySkin[lnID] = Resources.Load("PlayerSkins/" + SkinNames[lnID]) as Material;

            mat = BodySkin[lnID];
            // If no material exists under that name, the renderers are left untouched.
            if (mat == null) return;
        }
        Renderer NakedRenderer = transform.Search("space_01_LOD0").GetComponent<Renderer>();

        Material[] NakedMats = NakedRenderer.materials;
        NakedMats[0] = mat;
        NakedRenderer.materials = NakedMats;

        // LOD1 and LOD2 use a single material each, so the plain material setter is enough.
        transform.Search("space_01_LOD1").GetComponent<Renderer>().material = mat;

        transform.Search("space_01_LOD2").GetComponent<Renderer>().material = mat;
    }

    public void SetGlow(float lrScalar)
    {
        // The incoming scalar is scaled by 8, so 0.5 becomes a _GlowMult of 4.
        float lGlow = lrScalar * 8f;
        if (mrGlow == lGlow) return; // No change

        // Clearing first keeps only the glow value in the block; the one block is shared by all
        // three LOD renderers and overrides the value per renderer without editing their
        // materials.
        mMPB.Clear();
        mMPB.AddFloat("_GlowMult", lGlow);
        transform.Search("space_01_LOD0").GetComponent<Renderer>().SetPropertyBlock(mMPB);
        transform.Search("space_01_LOD1").GetComponent<Renderer>().SetPropertyBlock(mMPB);
        transform.Search("space_01_LOD2").GetComponent<Renderer>().SetPropertyBlock(mMPB);
    }


    void xUpdate()
    {
        if (Input.GetKey(KeyCode.RightShift))
        {
            // Holding Right Shift applies skin 4 and a random helmet; the helmet changes only when
            // the random pick differs from the current one.
            AssignSkin(4);
            AssignHelmetSkinID(-1);
        }
    }

    public static string CheckSkinPermissions(int lnSkinID)
    {
        // Returns a non-empty message for any denial and string.Empty when the skin may be used.
        if (lnSkinID < 0)
        {
            return "Error, illegal skin ID of " + lnSkinID;
        }

        if (lnSkinID >= NUM_SKINS)
        {
            return "Error, illegal skin ID of " + lnSkinID;
        }

        // Names come from the prefab's component rather than a live instance, so the check needs
        // no spawned player.
        string skinName = GameManager.instance.networkPlayerPrefab.GetComponent<NetworkPlayerSkin>().SkinNames[lnSkinID];

        //Check to see if skin is non-normal
        if (skinName.Contains("Explorer"))
        {
            // The first matching substring branch decides, so a name containing both "Explorer"
            // and "SP1" is gated only by the Explorer flag; Contains is case-sensitive.
            if (!DLCOwnership.mbHasAmpuTea)
            {
                return "You need to own AmpuTea to access the Explorer skin!";
            }
            return string.Empty;
        }
        else if (skinName.Contains("bling"))
        {
            // All five ownership flags are required; each missing one then appends its own line to
            // the message.
            if (!DLCOwnership.mbHasDapperDLC || !DLCOwnership.mbHasPatreon || !DLCOwnership.mbHasSkinPack1 || !DLCOwnership.mbHasSteamHeroes || !DLCOwnership.mbHasAmpuTea)
            {
                string retVal = "You need to own EVERY piece of DLC and Expansion Pack for access to this super-exclusive skin!";

                if (!DLCOwnership.mbHasDapperDLC) retVal += "\nUser was missing [DAPPER DLC PACK]";
                if (!DLCOwnership.mbHasSkinPack1) retVal += "\nUser was missing [SKIN PACK #1]";
                if (!DLCOwnership.mbHasSteamHeroes) retVal += "\nUser was missing [STEAM HEROES]";
                if (!DLCOwnership.mbHasAmpuTea) retVal += "\nUser was missing [AMPU-TEA]";
                if (!DLCOwnership.mbHasPatreon) retVal += "\nUser was missing [COMMUNITY REWARDS PACK] (See http://support.example/gamestudio for more details!)";

                return retVal;
            }
            return string.Empty;
        }
        else if (skinName.Contains("UnionJack"))
        {
            if (!DLCOwnership.mbHasDapperDLC)
            {
                return "You need to own the Dapper DLC to access the Union Jack skin!";
            }
            return string.Empty;
        }
        else if (skinName.Contains("Harrison"))
        {
            if (!DLCOwnership.mbHasSteamHeroes)
            {
                return "You need to own Steam Heroes to access the Harrison skin!";
            }
            return string.Empty;
        }
        else if (skinName.Contains("SP1"))
        {
            if (!DLCOwnership.mbHasSkinPack1)
            {
                return "You need to own Skin Pack #1 to access this skin!";
            }
            return string.Empty;
        }
        else if (skinName.Contains("Tuxedo"))
        {
            if (!DLCOwnership.mbHasPatreon)
            {
                return "You need to own the Community Rewards Pack for this! (See http://support.example/gamestudio for more details!)";
            }
            return string.Empty;
        }
        else
        {
            // Names matching none of the substrings are available to everyone.
            return string.Empty;
        }
    }
}
