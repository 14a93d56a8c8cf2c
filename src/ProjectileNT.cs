/*
 * Drives a networked projectile that tints its own copy of a material, and its light, with the
 * owner's colour. On the server it resolves the first collision. A terrain hit deforms the level,
 * kills each tank within splash range and spawns a terrain explosion. A tank hit kills that tank
 * unless it belongs to the owner, and the projectile is then destroyed. Leaving the play area also
 * destroys it on the server.
 */
using UnityEngine;
using System.Collections.Generic;
using UnityEngine.Networking;

[RequireComponent(typeof(Rigidbody))]
public class ProjectileNT : NetworkBehaviour
{
    public Material projectileMaterial;
    public GameObject explosionPrefab;
    public Light projectileLight;

    public int explosionRadius;

    private Material projectileMaterialInstance;
    private int ownerPlayerId;
    private Color color;

    private float tmp_hangTime;

    public ProjectileNT()
    {
        // Until Init runs, there is no owner and the colour stays magenta.
        ownerPlayerId = -1;
        color = Color.magenta;
    }

    void Awake()
    {
        // create an instance of the material
        projectileMaterialInstance = new Material(projectileMaterial);

        // Each child renderer gets this projectile's copy, so recolouring one projectile leaves
        // the shared material untouched.
        MeshRenderer[] meshRenderers = GetComponentsInChildren<MeshRenderer>();
        for (int i = 0; i < meshRenderers.Length; ++i)
            meshRenderers[i].sharedMaterial = projectileMaterialInstance;
    }

    void Start()
    {        
        UpdateColor();
    }

    public void Init(int playerId, Color col)
    {

        ownerPlayerId = playerId;
        color = col;
        UpdateColor();
    }

    private void UpdateColor()
    {
        projectileLight.color = color;
        projectileMaterialInstance.color = color;
    }

    private void Explode(bool hitTerrain)
    {
        GameObject explosionObject = Instantiate(explosionPrefab, transform.position, Quaternion.identity);
        ProjectileExplosion explosion = explosionObject.GetComponent<ProjectileExplosion>();

        // Spawned before the RPC is sent, because a client RPC needs the object to exist on the
        // clients.
        NetworkServer.Spawn(explosionObject);
        explosion.RpcExplode(color, explosionRadius, hitTerrain);
    }

    void Update()
    {
        // Lifetime, reported only in the debug log on collision.
        tmp_hangTime += Time.deltaTime;
    }

    void OnCollisionEnter(Collision collision)
    {
        // only do things if we are the server
        if (!isServer)
            return;

        // The log distance is from the owner's tank, which is gone once its player has left.
        Tank tank = GameManager.instance.GetTankByPlayerId(ownerPlayerId);

        if (tank != null)
        {
            float dist = Vector3.Distance(tank.transform.position, transform.position);

            Debug.Log("Projectile dist " + dist + " time " + tmp_hangTime);
        }

        if (collision.gameObject.layer == LayerMask.NameToLayer("Terrain"))
        {
            Level.instance.DeformTerrain(transform.position, explosionRadius);

            // apply splash damage
            List<Tank> tanks = GameManager.instance.GetTankList();
            for (int i = 0; i < tanks.Count; ++i)
            {
                float affectedDist = Vector3.Distance(tanks[i].transform.position, transform.position);
                // Range is the tank's own splash radius plus the explosion radius; with 3 and 5, a
                // tank 7 units away is killed.
                if (affectedDist < (tanks[i].splashDamageRadius + explosionRadius))
                {
                    tanks[i].CmdKill(ownerPlayerId);
                }
            }

            Explode(true);
        }
        else if (collision.gameObject.layer == LayerMask.NameToLayer("Tanks"))
        {
            Tank hitTank = collision.gameObject.GetComponent<Tank>();
            // A direct hit on the owner's own tank kills nothing but still explodes.
            if (hitTank.GetPlayerId() != ownerPlayerId)
                hitTank.CmdKill(ownerPlayerId);

            Explode(false);
        }
        else
        {
            Debug.LogError("Projectile collision with unknown object " + collision.gameObject.ToString());            
        }

        // Reached on every branch, including collisions with unknown layers.
        Destroy(gameObject);
    }

    void OnTriggerExit(Collider collider)
    {
        if (!isServer)
            return;

        // if we left the play area, destroy the projectile
        if (collider.gameObject.layer == LayerMask.NameToLayer("PlayAreaTrigger"))
        {
            Destroy(gameObject);
        }
    }
}
