/*
 * Plays the shell's explosion on every client through RpcExplode. Only the server destroys the
 * networked object, once that explosion reports it has finished.
 */
using UnityEngine;
using UnityEngine.Networking;

public class ProjectileExplosion : NetworkBehaviour
{
    public Explosion explosion;

    [ClientRpc]
    public void RpcExplode(Color color, int radius, bool hitTerrain)
    {
        explosion.Explode(radius, color);
    }

    void Update()
    {
        if (isServer && explosion.IsFinished())
            NetworkServer.Destroy(gameObject);
    }
}
