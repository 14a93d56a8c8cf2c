// The example does the engine's part: it builds in code what the editor's scene and prefabs would hold, runs the
// player loop in real time, turns lines of standard input into input and prints the HUD.
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Threading;
using UnityEngine;
using UnityEngine.UI;

public static class Program
{
    /// <summary>
    /// The -tdm argument picks team deathmatch for the level, and deathmatch otherwise. Before
    /// every frame the loop applies whichever queued input lines are due, then steps the game.
    /// </summary>
    public static void Main(string[] args)
    {
        Scene.Build(Array.IndexOf(args, "-tdm") >= 0);
        ConcurrentQueue<string> lines = new ConcurrentQueue<string>();
        // Console.ReadLine blocks, so lines are read on their own thread and passed over through a
        // concurrent queue. IsBackground keeps that thread from holding the process open after Run
        // returns.
        new Thread(() =>
        {
            for (string line; (line = Console.ReadLine()) != null;)
                lines.Enqueue(line);
            // End of input becomes a quit, so a piped script ends the game after its last command
            // instead of leaving it running.
            lines.Enqueue("quit");
        }) { IsBackground = true }.Start();
        // This is game time, not wall time; no further line is taken before it.
        float waitUntil = 0f;
        PlayerLoop.Run(() =>
        {
            // The time test comes first, so a pending wait leaves the next line in the queue.
            // Several lines can apply in one frame until a wait or an empty queue stops them.
            while (Time.time >= waitUntil && lines.TryDequeue(out string line))
            {
                // Repeated spaces give no empty words, and a blank line is skipped.
                string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0)
                    continue;
                // For example, wait 5 read at Time.time 2 holds the queue until Time.time reaches
                // 7. That takes 250 fixed steps of 0.02, or about 300 frames at 1/60 s. Any first
                // word not matched here is taken as an axis name followed by its value.
                if (words[0] == "wait")
                    waitUntil = Time.time + float.Parse(words[1], CultureInfo.InvariantCulture);
                else if (words[0] == "FirePrimary")
                    Input.PressButton(words[0]);
                else if (words[0] == "focus")
                    PlayerLoop.Focus(words[1] == "true");
                else if (words[0] == "hud")
                    PrintHud();
                else if (words[0] == "quit")
                {
                    // Quit only sets a flag, so this frame still steps. The return leaves any
                    // later lines unread.
                    Application.Quit();
                    return;
                }
                else
                    Input.SetAxis(words[0], float.Parse(words[1], CultureInfo.InvariantCulture));
            }
        });
    }

    // The screen, as far as a player would read it.
    static void PrintHud()
    {
        Transform camera = Camera.main.transform;
        // Casts straight down from the camera and reports the distance to what it hits. The height
        // is left out when the ray hits nothing.
        string height = Physics.Raycast(camera.position, -Vector3.up, out RaycastHit ground) ? $", {ground.distance:F1} above the ground" : "";
        Console.WriteLine($"camera at {camera.position}{height}, looking along {camera.forward}");
        // Texts that a screen has cleared to empty are skipped, and trailing newlines are trimmed,
        // so each shown text prints as its own lines.
        foreach (Text text in HUDManager.instance.GetComponentsInChildren<Text>())
            if (text.text != string.Empty)
                Console.WriteLine(text.text.TrimEnd('\n'));
    }
}

// What the editor's scene and prefabs would hold. Short settings, so that a whole game takes about two minutes.
public static class Scene
{
    /// <summary>
    /// Sets up the camera, the HUD and the input objects, the mode and HUD prefabs, and the
    /// GameManager prefab with its level and tank prefabs. The Network object comes last, and its
    /// ApplicationManager.Start then hosts or joins.
    /// </summary>
    public static void Build(bool teamDeathMatch)
    {
        GameObject camera = new GameObject("Main Camera");
        camera.AddComponent<Camera>();
        camera.AddComponent<FollowCam>();
        camera.transform.position = new Vector3(128, 260, 60);
        new GameObject("HUD").AddComponent<HUDManager>();
        new GameObject("PlayerInputManager").AddComponent<PlayerInputManager>();

        // Each mode prefab carries its own HUD screen prefab, and both modes share one common HUD
        // prefab.
        GameModeManager modes = new GameObject("GameModeManager").AddComponent<GameModeManager>();
        GameObject deathMatch = GameObject.CreatePrefab("DeathMatch");
        DeathMatch dm = deathMatch.AddComponent<DeathMatch>();
        dm.gameModeType = GameModeManager.GameModeType.GAMEMODE_DEATHMATCH;
        HUDScreenDeathMatch dmHud = Screen<HUDScreenDeathMatch>("DeathMatchHUD");
        dmHud.rankText = AddText("Rank", dmHud.transform);
        dmHud.scoreText = AddText("Score", dmHud.transform);
        dm.DeathMatchHUDPrefab = dmHud.gameObject;
        dm.minScoreLimit = 3;
        GameObject teamDeathMatchPrefab = GameObject.CreatePrefab("TeamDeathMatch");
        TeamDeathMatch tdm = teamDeathMatchPrefab.AddComponent<TeamDeathMatch>();
        tdm.gameModeType = GameModeManager.GameModeType.GAMEMODE_TEAMDEATHMATCH;
        HUDScreenTDM tdmHud = Screen<HUDScreenTDM>("TDMHUD");
        tdmHud.team0ScoreText = AddText("Team0Score", tdmHud.transform);
        tdmHud.team1ScoreText = AddText("Team1Score", tdmHud.transform);
        tdm.TDMHUDPrefab = tdmHud.gameObject;
        tdm.minScoreLimit = 3;
        tdm.team0Color = Color.red;
        tdm.team1Color = Color.blue;
        HUDScreenCommon common = Screen<HUDScreenCommon>("CommonHUD");
        common.roundTimeText = AddText("RoundTime", common.transform);
        // The stats text sits inside the end game panel, which starts inactive until
        // ShowEndGamePanel sets it active.
        common.endGamePanel = GameObject.CreatePrefab("EndGamePanel", common.transform);
        common.statsText = AddText("Stats", common.endGamePanel.transform);
        common.endGamePanel.SetActive(false);
        // These settings are shared by both modes. Each mode is then registered under its own
        // type, which is what CreateGameMode is later given.
        foreach (GameMode mode in new GameMode[] { dm, tdm })
        {
            mode.CommonHUDPrefab = common.gameObject;
            mode.minRoundTime = 45f;
            mode.minRoundStartDelay = 3f;
            mode.minSpawnDelay = 3f;
            mode.minNumRounds = 2;
            modes.gameModePrefabs.Add(new GameModeManager.GameModePrefab { type = mode.gameModeType, prefab = mode.gameObject });
        }

        GameObject gameManager = GameObject.CreatePrefab("GameManager");
        GameManager manager = gameManager.AddComponent<GameManager>();
        // The level lists only the chosen mode, and GameManager.Awake starts the level's first
        // listed mode.
        manager.levelPrefab = LevelPrefab(teamDeathMatch ? GameModeManager.GameModeType.GAMEMODE_TEAMDEATHMATCH : GameModeManager.GameModeType.GAMEMODE_DEATHMATCH);
        manager.tankPrefab = TankPrefab();

        GameObject network = new GameObject("Network");
        // ApplicationManager finds GameNetworkManager through GetComponent, so these components
        // must share this object.
        network.AddComponent<GameNetworkManager>().gameManagerPrefab = gameManager;
        network.AddComponent<NetworkDiscoveryManager>();
        network.AddComponent<ApplicationManager>();
    }

    static T Screen<T>(string name) where T : MonoBehaviour => GameObject.CreatePrefab(name).AddComponent<T>();

    static Text AddText(string name, Transform parent) => GameObject.CreatePrefab(name, parent).AddComponent<Text>();

    static GameObject LevelPrefab(GameModeManager.GameModeType gameMode)
    {
        // Ripples on a flat arena 204 high, rising to hills beyond 80 m from the centre.
        GameObject terrain = GameObject.CreatePrefab("Terrain");
        terrain.layer = LayerMask.NameToLayer("Terrain");
        // 129 samples over 256 m puts samples 2 m apart, and each height is stored as a fraction
        // of the 600 m height range.
        TerrainData data = new TerrainData { heightmapResolution = 129, size = new Vector3(256, 600, 256) };
        float[,] heights = new float[129, 129];
        for (int z = 0; z < 129; z++)
            for (int x = 0; x < 129; x++)
            {
                // This is the distance from the centre sample (64, 64) in samples, less 40
                // samples; at 2 m a sample, that gives the flat radius.
                float hill = Mathf.Max(0f, Mathf.Sqrt((x - 64) * (x - 64) + (z - 64) * (z - 64)) - 40f);
                // At the edge sample x = 128, z = 64, the hill term is 24, adding 0.05 × 576 =
                // 28.8 m to the 204 m floor. A corner, 50.5 samples out, reaches about 331.5 m,
                // still within 600, so no stored value reaches 1. The ripple adds at most 0.3 m
                // either way.
                heights[z, x] = (204f + 0.05f * hill * hill + 0.3f * Mathf.Sin(x * 0.3f) * Mathf.Cos(z * 0.3f)) / 600f;
            }
        data.SetHeights(0, 0, heights);
        terrain.AddComponent<Terrain>().terrainData = data;

        GameObject playArea = GameObject.CreatePrefab("PlayAreaTrigger");
        playArea.layer = LayerMask.NameToLayer("PlayAreaTrigger");
        playArea.AddComponent<BoxCollider>().isTrigger = true;

        GameObject levelObject = GameObject.CreatePrefab("Level");
        Level level = levelObject.AddComponent<Level>();
        level.terrainPrefab = terrain;
        level.playAreaTriggerPrefab = playArea;
        level.canDeformTerrain = true;
        level.doTerrainGrowthIntro = true;
        level.gameModes.Add(gameMode);
        // Two sides facing each other across 60 m: DeathMatch uses one point a side, each team both of its side.
        level.spawnPoints = new System.Collections.Generic.List<SpawnPoint>();
        // Points 0 and 1 belong to team 0 at z 98, and points 2 and 3 to team 1 at z 158. Each
        // pair sits at x 118 and 138, around the centre line x 128.
        for (int i = 0; i < 4; i++)
        {
            int team = i / 2;
            GameObject point = GameObject.CreatePrefab("SpawnPoint" + i, levelObject.transform);
            // A y of 212 places the points about 8 m above the 204 m arena floor.
            point.transform.localPosition = new Vector3(i % 2 == 0 ? 118 : 138, 212, team == 0 ? 98 : 158);
            // A yaw of 0 faces team 0 along +z toward z 158; team 1's 180 degrees faces back along
            // −z.
            point.transform.localRotation = Quaternion.Euler(0, team * 180, 0);
            SpawnPoint spawnPoint = point.AddComponent<SpawnPoint>();
            spawnPoint.spawnPoints.Add(new SpawnPoint.Entry { gameMode = GameModeManager.GameModeType.GAMEMODE_TEAMDEATHMATCH, groupId = team });
            if (i % 2 == 0)
                spawnPoint.spawnPoints.Add(new SpawnPoint.Entry { gameMode = GameModeManager.GameModeType.GAMEMODE_DEATHMATCH, groupId = -1 });
            level.spawnPoints.Add(spawnPoint);
        }
        return levelObject;
    }

    static GameObject TankPrefab()
    {
        GameObject tankObject = GameObject.CreatePrefab("Tank");
        tankObject.layer = LayerMask.NameToLayer("Tanks");
        Rigidbody body = tankObject.AddComponent<Rigidbody>();
        body.mass = 10f;
        body.drag = 1f;
        body.angularDrag = 4f;
        tankObject.AddComponent<SphereCollider>().radius = 1.2f;
        Tank tank = tankObject.AddComponent<Tank>();
        tank.splashDamageRadius = 3f;
        tank.driveForce = 100f;
        tank.strafeForce = 60f;
        tank.turnSpeed = 60f;
        tank.turretSpeed = 60f;
        tank.barrelSpeed = 50f;
        tank.shellSpeed = 40f;
        for (int i = 0; i < 4; i++)
        {
            // The four engines sit at the corners, 1.5 m to either side and 2 m fore and aft.
            HoverEngine engine = Part("HoverEngine" + i, tankObject.transform, new Vector3(i % 2 == 0 ? -1.5f : 1.5f, 0, i < 2 ? -2f : 2f)).gameObject.AddComponent<HoverEngine>();
            engine.physicsBody = body;
            engine.hoverHeight = 2f;
            engine.hoverHeightBounce = 0.5f;
            // Each engine gets a quarter of mass × 9.81, which is 24.525 for a mass of 10, so the
            // four together equal mass × 9.81. The raise and lower forces are 1.6 and 0.6 times
            // that: 39.24 and 14.715.
            engine.stableHoverForce = body.mass * 9.81f / 4f;
            engine.raiseHoverForce = engine.stableHoverForce * 1.6f;
            engine.lowerHoverForce = engine.stableHoverForce * 0.6f;
        }
        tank.turret = Part("Turret", tankObject.transform, new Vector3(0, 0.8f, 0));
        tank.barrel = Part("Barrel", tank.turret, new Vector3(0, 0.3f, 0.5f));
        // At rest the barrel tilts 7 degrees upward, since a positive x rotation pitches it down.
        tank.barrel.localRotation = Quaternion.Euler(-7f, 0, 0);
        tank.muzzle = Part("Muzzle", tank.barrel, new Vector3(0, 0, 2.5f));
        // The follow camera sits 10 m behind and 4 m above the tank and looks at a point 6 m ahead
        // and 1 m up.
        tank.cameraAnchor = new FollowCam.Anchor { position = Part("CameraPosition", tankObject.transform, new Vector3(0, 4, -10)), target = Part("CameraTarget", tankObject.transform, new Vector3(0, 1, 6)) };
        tank.projectilePrefab = ShellPrefab();
        return tankObject;
    }

    static Transform Part(string name, Transform parent, Vector3 localPosition)
    {
        Transform part = GameObject.CreatePrefab(name, parent).transform;
        part.localPosition = localPosition;
        return part;
    }

    static GameObject ShellPrefab()
    {
        GameObject explosion = GameObject.CreatePrefab("Explosion");
        // ProjectileExplosion and the Explosion it calls sit on the same object, as does the
        // particle system that Explosion is given.
        explosion.AddComponent<ProjectileExplosion>().explosion = explosion.AddComponent<Explosion>();
        explosion.GetComponent<Explosion>().explosionParticles = explosion.AddComponent<ParticleSystem>();

        GameObject shell = GameObject.CreatePrefab("Shell");
        shell.AddComponent<Rigidbody>();
        shell.AddComponent<SphereCollider>().radius = 0.2f;
        shell.AddComponent<MeshRenderer>();
        ProjectileNT projectile = shell.AddComponent<ProjectileNT>();
        projectile.projectileMaterial = new Material();
        projectile.projectileLight = shell.AddComponent<Light>();
        projectile.explosionPrefab = explosion;
        projectile.explosionRadius = 4;
        return shell;
    }
}
