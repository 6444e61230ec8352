/*
 * Gives mob objects a hit volume and routes damage to their MobEntity. Start adds a sphere
 * collider to objects on the Mobs layer that have no collider. Damage applies the hit locally and,
 * on a client, forwards it; HandleNetworkCommand is the server side of that message.
 */
using Ionic.Zlib;
using UnityEngine;

public class GenericMobCollisionDetection : MonoBehaviour
{
    public const string InterfaceName = "MobCollision";
    public const string DamageCommand = "DamageCommand";

    public int HealthAfterLastDamage;

    void Start()
    {
        if (this.GetComponent<Collider>() == null)
        {
            if (LayerMask.LayerToName(gameObject.layer) != "Mobs")
                return;
            
            Renderer rendererForMob = GetComponent<Renderer>();

            if (rendererForMob == null)
                rendererForMob = GetComponentInChildren<Renderer>();

            // The radius comes from the renderer's bounds: extents of (1, 1, 1) give about 1.73,
            // and with no renderer at all the radius stays 0.5.
            float lnSize = 0.5f;

            if (rendererForMob != null)
                lnSize = rendererForMob.bounds.extents.magnitude;
            
            SphereCollider BroadCollider = gameObject.AddComponent<SphereCollider>();
            BroadCollider.radius = lnSize;
        }
    }

    public void Damage(int lnDamage)
    {
        MobEntity mob = (MobEntity)this.GetComponent<SpawnableObjectScript>().wrapper.mPayload;

        mob.TakeDamage(lnDamage);

        // Records health as this side computes it after the hit.
        HealthAfterLastDamage = mob.mnHealth;

        if (!WorldScript.mbIsServer)
        {
            NetworkManager.instance.SendInterfaceCommand(InterfaceName, DamageCommand, mob.mnServerID.ToString(), null, null, lnDamage);
        }
    }

    public static NetworkInterfaceResponse HandleNetworkCommand(Player player, NetworkInterfaceCommand nic)
    {
        if (nic.payload == null)
        {
            Debug.LogWarning("Damage from client for empty payload");
            return (null);
        }

        // The payload carries the mob's server ID as text, and int.Parse throws on anything else;
        // the damage comes from the float field and the int cast truncates it, so 7.9 applies 7.
        int mobID = int.Parse(nic.payload);
        float d = nic.holdPeriod;

        MobEntity mob = MobManager.instance.GetMobByID(mobID);

        if (mob == null)
        {
            Debug.LogWarning("Damage from client for unknown mob");
            return (null);
        }

        mob.TakeDamage((int)d);

        mob.mbNetworkUpdateRequested = true;

        return (null);
    }
}
