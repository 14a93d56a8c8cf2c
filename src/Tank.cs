/*
 * A networked tank whose player id the server sets and syncs, and whose death and respawn the
 * server runs. Only the local player's copy reads input, and only while the game runs. A kill
 * makes the body kinematic and starts a countdown from the mode's spawn delay. Update counts that
 * down on the server, and SpawnTank then calls Spawn, which clears the dead flag. Firing goes
 * through CmdFire on the server, which gives each shell the shooter's id and group color.
 */
using UnityEngine;
using UnityEngine.Networking;

public class Tank : NetworkBehaviour
{
    public float splashDamageRadius;
    public float driveForce;
    public float strafeForce;
    public float turnSpeed;     // degrees per second
    public float turretSpeed;   // degrees per second
    public float barrelSpeed;   // degrees per second
    public float shellSpeed;

    public Transform turret;
    public Transform barrel;
    public Transform muzzle;
    public GameObject projectilePrefab;
    public FollowCam.Anchor cameraAnchor;

    [SyncVar]
    private int playerId;

    private Rigidbody body;
    private bool dead;
    private float respawnTimer;

    void Awake()
    {
        body = GetComponent<Rigidbody>();
    }

    public int GetPlayerId()
    {
        return playerId;
    }

    public void SetPlayerId(int id)
    {
        playerId = id;
    }

    public override void OnStartLocalPlayer()
    {
        Camera.main.GetComponent<FollowCam>().SetAnchor(cameraAnchor);
    }

    void OnDestroy()
    {
        if (GameManager.instance != null)
            GameManager.instance.RemoveTank(this);
    }

    /// <summary>
    /// The tank is out of play before the mode hears of the kill, since TankKilled may start the
    /// next round, which places the tank again.
    /// </summary>
    [Command]
    public void CmdKill(int killedByPlayerId)
    {
        // A second kill report for a tank that is already dead is ignored, so the mode hears of
        // each death once.
        if (dead)
            return;
        dead = true;
        body.isKinematic = true;
        GameMode mode = GameModeManager.currentGameMode;
        respawnTimer = mode.GetSpawnDelay();
        mode.TankKilled(playerId, killedByPlayerId);
    }

    // places the tank with its up along the terrain normal and puts it back in play
    public void Spawn(Vector3 position, Quaternion rotation)
    {
        transform.position = position;
        // The spawn rotation is applied first and then tilted from up onto the terrain normal, so
        // the tank keeps the point's heading but sits on the slope.
        transform.rotation = Quaternion.FromToRotation(Vector3.up, Level.instance.GetTerrainNormal(position)) * rotation;
        body.velocity = Vector3.zero;
        body.angularVelocity = Vector3.zero;
        body.isKinematic = false;
        dead = false;
    }

    void Update()
    {
        if (dead)
        {
            if (isServer)
            {
                respawnTimer -= Time.deltaTime;
                if (respawnTimer <= 0f)
                    GameManager.instance.SpawnTank(this);
            }
            // Clients do nothing for a dead tank; only the server's countdown brings it back.
            return;
        }
        if (!isLocalPlayer || !GameManager.instance.IsGameRunning())
            return;

        PlayerInputManager input = PlayerInputManager.Instance;
        body.AddForce(transform.forward * driveForce * input.GetInput(PlayerInputManager.InputFunction.DRIVE));
        body.AddForce(transform.right * strafeForce * input.GetInput(PlayerInputManager.InputFunction.STRAFE));
        // Rates are in degrees per second and are scaled by the frame time: a full turn input at
        // 60 over a 1/60 s frame turns 1 degree.
        transform.Rotate(0f, turnSpeed * input.GetInput(PlayerInputManager.InputFunction.TURN) * Time.deltaTime, 0f);
        turret.Rotate(0f, turretSpeed * input.GetInput(PlayerInputManager.InputFunction.TURN_TURRET) * Time.deltaTime, 0f);
        // a positive x rotation pitches the barrel down, so a negative input lowers it
        barrel.Rotate(-barrelSpeed * input.GetInput(PlayerInputManager.InputFunction.MOVE_BARREL) * Time.deltaTime, 0f, 0f);
        if (input.GetInput(PlayerInputManager.InputFunction.FIRE_PRIMARY) > 0f)
            CmdFire();
    }

    [Command]
    void CmdFire()
    {
        GameMode mode = GameModeManager.currentGameMode;
        // The shell starts at the muzzle, which hangs from the barrel and turret, so it leaves
        // along the current aim.
        GameObject shell = Instantiate(projectilePrefab, muzzle.position, muzzle.rotation);
        shell.GetComponent<ProjectileNT>().Init(playerId, mode.GetColorForGroup(mode.GetGroupIdForPlayer(playerId)));
        // With the scene's shellSpeed of 40, the shell moves 40 units per second along the
        // muzzle's forward.
        shell.GetComponent<Rigidbody>().velocity = muzzle.forward * shellSpeed;
        NetworkServer.Spawn(shell);
    }
}
