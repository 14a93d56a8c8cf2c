/*
 * Integration tests that build the full game scene through Scene.Build, advance PlayerLoop in
 * fixed 1/60 s steps, then check the game's state and the text on the HUD. xUnit makes a new
 * instance of a test class for each test, so every test gets a freshly built scene from the
 * SceneTest constructor (a team death match when asked) and a quit loop from Dispose afterward.
 * The tests drive time with Run and RunUntil and read results through Hud. State lives in static
 * instances such as GameManager.instance and GameModeManager.currentGameMode, so the assembly
 * attribute keeps the tests from running in parallel.
 */
using System;
using System.Linq;
using System.Threading;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

// The game keeps static instances, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Each test builds the example's scene and quits the player loop after.
public abstract class SceneTest : IDisposable
{
    protected SceneTest(bool teamDeathMatch = false)
    {
        Scene.Build(teamDeathMatch);
    }

    public void Dispose() => PlayerLoop.Quit();

    protected static void Run(float seconds)
    {
        // Simulated time is counted by adding 1/60 to a float, so the step count is about seconds
        // × 60, give or take one from rounding: Run(3f) takes 180 or 181 steps, and Run(0.02f)
        // takes two (t = 0 and t ≈ 0.0167).
        for (float t = 0; t < seconds; t += 1f / 60f)
            PlayerLoop.Step(1f / 60f);
    }

    // Steps in real time too, for what arrives over the loopback.
    protected static void RunUntil(Func<bool> done)
    {
        // At most 600 steps run, which is 10 s of game time and at least 3 s of wall time with the
        // 5 ms sleeps, so that loopback packets have time to arrive. The final Assert fails the
        // test if done never turns true.
        for (int i = 0; i < 600 && !done(); i++)
        {
            Thread.Sleep(5);
            PlayerLoop.Step(1f / 60f);
        }
        Assert.True(done());
    }

    /// <summary>
    /// Gathers the text of every Text under the HUD. Assert.Contains on this array matches whole
    /// strings such as "Rank 1/1", not substrings.
    /// </summary>
    protected static string[] Hud() => HUDManager.instance.GetComponentsInChildren<Text>().Select(t => t.text).ToArray();
}

public class StartTests : SceneTest
{
    [Fact]
    public void HostingStartsADeathMatchWithPlayerOne()
    {
        // After 0.1 s the host must already have a death match and player 1's tank. The 3 further
        // seconds match the "Round starts in 3" countdown, after which the round must be running.
        Run(0.1f);
        GameMode mode = GameModeManager.currentGameMode;
        Assert.NotNull(GameManager.instance);
        Assert.NotNull(Level.instance);
        Assert.IsType<DeathMatch>(mode);
        Assert.Equal(1, GameManager.instance.GetLocalPlayerId());
        Assert.NotNull(GameManager.instance.GetTankByPlayerId(1));
        Assert.Contains("Rank 1/1", Hud());
        Run(3f);
        Assert.True(mode.IsGameRunning());
    }
}

public class RoundTests : SceneTest
{
    [Fact]
    public void RoundsFollowTheStartDelayAndTimerThenEndTheGame()
    {
        Run(0.1f);
        GameMode mode = GameModeManager.currentGameMode;
        // The countdown shows 3, then the round lasts 45 s. Right after the 45 s run the game has
        // stopped, and 48 s later the HUD shows the final table.
        Assert.Contains("Round starts in 3", Hud());
        Run(3f);
        Assert.True(mode.IsGameRunning());
        Assert.Contains("Round time 0:45", Hud());
        Run(45f);
        Assert.False(mode.IsGameRunning());
        Run(48f);
        // Each table line reads rank, name, score, then kills and deaths, and ends in a newline.
        Assert.Contains("1 Player1 0 (0 kills, 0 deaths)\n", Hud());
        // With restartOnFirstClient set, a player joining after the game ended must bring the
        // countdown back.
        mode.restartOnFirstClient = true;
        mode.PlayerJoined(2, "Player2");
        Run(0.1f);
        Assert.Contains("Round starts in 3", Hud());
    }
}

public class DeathMatchTests : SceneTest
{
    public DeathMatchTests()
    {
        // The limit is set on the prefab before the first step, so the mode in use after Run(0.1f)
        // has a score limit of 6, as the "Score 3/6" check shows.
        GameModeManager.instance.gameModePrefabs[0].prefab.GetComponent<DeathMatch>().minScoreLimit = 6;
        Run(0.1f);
        mode = GameModeManager.currentGameMode;
        mode.PlayerJoined(2, "Player2");
        mode.PlayerJoined(3, "Player3");
    }

    readonly GameMode mode;

    /// <summary>
    /// Records the same kill the given number of times, then takes two 1/60 s steps so the HUD
    /// shows the new scores.
    /// </summary>
    void Kill(int playerId, int killedByPlayerId, int times)
    {
        for (int i = 0; i < times; i++)
            mode.TankKilled(playerId, killedByPlayerId);
        Run(0.02f);
    }

    [Fact]
    public void KillsScoreAndRankUntilTheLimitEndsTheRounds()
    {
        // After these four calls, player 2 has 5 kills and 3 deaths, and player 3 has 3 kills and
        // 4 deaths. Player 1 has 4 kills and 6 deaths, one of them a self-kill, and the final
        // table shows that self-kill costs a point (4 kills give 3). Player 1 thus ties player 3
        // at 3, behind player 2 at 5, hence rank 2 of 3.
        Kill(1, 2, 5);
        Kill(3, 1, 4);
        Kill(1, 1, 1);
        Kill(2, 3, 3);
        Assert.Contains("Rank 2/3", Hud());
        Assert.Contains("Score 3/6", Hud());
        // Player 2's sixth point reaches the limit and the new-round countdown appears. The next
        // kill still counts, so the scores carry over and player 2 ends with 7.
        Kill(3, 2, 1);
        Assert.Contains("Round starts in 3", Hud());
        Kill(3, 2, 1);
        Assert.Contains("1 Player2 7 (7 kills, 3 deaths)\n2 Player1 3 (4 kills, 6 deaths)\n3 Player3 3 (3 kills, 6 deaths)\n", Hud());
    }

    [Fact]
    public void ClientsMirrorTheServersState()
    {
        // The 3.5 s let the countdown end, so the state sent holds a running round and player 2's
        // self-kill.
        Run(3.5f);
        Kill(2, 2, 1);
        AssertMirrors(mode);
    }

    // OnSerialize on the server's mode, OnDeserialize on another instance: both then write the same bytes.
    internal static void AssertMirrors(GameMode server)
    {
        NetworkWriter sent = new NetworkWriter(), mirrored = new NetworkWriter();
        server.OnSerialize(sent, true);
        GameMode client = Object.Instantiate(server.gameObject).GetComponent<GameMode>();
        client.OnDeserialize(new NetworkReader(sent.ToArray()), true);
        client.OnSerialize(mirrored, true);
        // Equal bytes show that what OnDeserialize reads and OnSerialize writes agree in value and
        // order for this state.
        Assert.Equal(sent.ToArray(), mirrored.ToArray());
    }
}

public class TeamDeathMatchTests : SceneTest
{
    public TeamDeathMatchTests() : base(true)
    {
        Run(0.1f);
        mode = GameModeManager.currentGameMode;
    }

    readonly GameMode mode;

    [Fact]
    public void TeamsBalanceAndScoreKills()
    {
        // Players 2 to 6 join one at a time. At each even count, group 0 must hold exactly half of
        // players 1 to id, so the teams stand at 1–1, 2–2 and then 3–3.
        for (int id = 2; id <= 6; id++)
        {
            mode.PlayerJoined(id, "Player" + id);
            if (id % 2 == 0)
                Assert.Equal(id / 2, Enumerable.Range(1, id).Count(p => mode.GetGroupIdForPlayer(p) == 0));
        }
        // team is player 1's group. mates are the two other players in it, and others are the
        // three in the opposite group.
        int team = mode.GetGroupIdForPlayer(1);
        int[] mates = Enumerable.Range(2, 5).Where(p => mode.GetGroupIdForPlayer(p) == team).ToArray();
        int[] others = Enumerable.Range(2, 5).Except(mates).ToArray();
        // The other group is emptied one player at a time, with a kill by others[2] before it
        // leaves. Then mates[0] kills player 1 and mates[1] kills itself. Afterward player 1 must
        // be in the other group, two against one, with one point for each team.
        mode.PlayerLeft(others[0]);
        mode.PlayerLeft(others[1]);
        mode.TankKilled(mates[0], others[2]);
        mode.PlayerLeft(others[2]);
        mode.TankKilled(1, mates[0]);
        mode.TankKilled(mates[1], mates[1]);
        Run(0.02f);
        Assert.Equal(1 - team, mode.GetGroupIdForPlayer(1));
        Assert.Equal(team, mode.GetGroupIdForPlayer(mates[0]));
        Assert.Equal(team, mode.GetGroupIdForPlayer(mates[1]));
        // HUD labels show group + 1, so group team shows as Team team+1, and group 1 − team shows
        // as Team 2 − team.
        Assert.Contains($"Team {team + 1} (2 players): 1/3", Hud());
        Assert.Contains($"Team {2 - team} (1 players): 1/3", Hud());
        // Two kills by player 1 raise its new group to 3 of 3, which must end the round.
        mode.TankKilled(mates[0], 1);
        mode.TankKilled(mates[0], 1);
        Run(0.02f);
        Assert.Contains("Round starts in 3", Hud());
        // Group 0 is red, group 1 is blue and any other id is black. A player who never joined has
        // group -1.
        Assert.Equal(Color.red, mode.GetColorForGroup(0));
        Assert.Equal(Color.blue, mode.GetColorForGroup(1));
        Assert.Equal(Color.black, mode.GetColorForGroup(2));
        Assert.Equal(-1, mode.GetGroupIdForPlayer(99));
    }

    [Fact]
    public void ClientsMirrorTheServersState()
    {
        // With a second player, a running round and two kills, the state sent is more than an
        // empty mode.
        mode.PlayerJoined(2, "Player2");
        Run(3.5f);
        mode.TankKilled(2, 1);
        mode.TankKilled(1, 1);
        DeathMatchTests.AssertMirrors(mode);
    }
}

public class LevelTests : SceneTest
{
    [Fact]
    public void SpawnPointsAndDeformsReachEveryLevel()
    {
        // 2.1 s of steps run before the checks. A death match has two spawn points, a team death
        // match has four, and those of group 1 all lie at z = 158.
        Run(2.1f);
        Level server = Level.instance;
        Assert.Equal(2, server.GetSpawnPoints(GameModeManager.GameModeType.GAMEMODE_DEATHMATCH).Count);
        Assert.Equal(4, server.GetSpawnPoints(GameModeManager.GameModeType.GAMEMODE_TEAMDEATHMATCH).Count);
        Assert.All(server.GetSpawnPoints(GameModeManager.GameModeType.GAMEMODE_TEAMDEATHMATCH, 1), p => Assert.Equal(158f, p.position.z));
        Terrain terrain = server.terrainDeformer.GetComponent<Terrain>();
        Vector3 at = new Vector3(60, 0, 60);
        float before = terrain.SampleHeight(at);
        // 120 deforms at the same spot must lower the terrain there.
        for (int i = 0; i < 120; i++)
            server.DeformTerrain(at, 4);
        Assert.True(terrain.SampleHeight(at) < before);
        int requests = 0;
        // A second Level acts as the client. The handler for message id 48 counts each request
        // that reaches the server and forwards it to ServerTerrainDeformMessage. Three requests
        // are expected within 0.2 s, and one more after a further server deform and the RPC on the
        // client.
        Level client = Object.Instantiate(GameManager.instance.levelPrefab).GetComponent<Level>();
        NetworkServer.RegisterHandler(48, netMsg =>
        {
            requests++;
            server.ServerTerrainDeformMessage(netMsg);
        });
        Run(0.2f);
        Assert.Equal(3, requests);
        server.DeformTerrain(at, 4);
        client.RpcDeformTerrain(121, at, 4);
        Run(0.2f);
        Assert.Equal(4, requests);
    }
}

public class ShellTests : SceneTest
{
    /// <summary>
    /// A dead tank's body is kinematic, so death is read from that flag.
    /// </summary>
    static bool Dead(Tank tank) => tank.GetComponent<Rigidbody>().isKinematic;

    /// <summary>
    /// Spawns one of the tank's shells for the given owner, moving straight up or down at speed,
    /// and runs 0.3 s before the caller checks the outcome.
    /// </summary>
    static void Shoot(int ownerPlayerId, Vector3 at, float speed)
    {
        GameObject shell = Object.Instantiate(GameManager.instance.tankPrefab.GetComponent<Tank>().projectilePrefab, at, Quaternion.identity);
        shell.GetComponent<ProjectileNT>().Init(ownerPlayerId, Color.red);
        shell.GetComponent<Rigidbody>().velocity = new Vector3(0, speed, 0);
        NetworkServer.Spawn(shell);
        Run(0.3f);
    }

    [Fact]
    public void ShellsKillByBlastAndByHit()
    {
        Run(3.2f);
        // Connection 9 adds the tank of player 2. The two tanks are placed 8 units apart at height
        // 210 and given 1 s before the shot.
        GameManager.instance.AddPlayer(new NetworkConnection { connectionId = 9 }, 0);
        Tank own = GameManager.instance.GetTankByPlayerId(1), other = GameManager.instance.GetTankByPlayerId(2);
        Vector3 a = new Vector3(120, 210, 128), b = new Vector3(128, 210, 128), middle = new Vector3(124, 0, 128);
        own.Spawn(a, Quaternion.identity);
        other.Spawn(b, Quaternion.identity);
        Run(1f);
        Terrain terrain = Level.instance.terrainDeformer.GetComponent<Terrain>();
        float ground = terrain.SampleHeight(middle);
        // A shell landing halfway between the tanks, 4 units from each, must kill both, dig the
        // terrain and leave one explosion, which is gone a second later.
        Shoot(1, middle + Vector3.up * (ground + 2f), -10f);
        Assert.True(Dead(own) && Dead(other));
        Assert.True(terrain.SampleHeight(middle) < ground);
        Assert.Single(Object.FindObjectsOfType<ProjectileExplosion>());
        Run(1f);
        Assert.Empty(Object.FindObjectsOfType<ProjectileExplosion>());
        // After 2 s more both tanks are spawned again. A shell owned by player 2 landing on its
        // own tank leaves it alive, while one owned by player 1 kills it and spares player 1.
        Run(2f);
        own.Spawn(a, Quaternion.identity);
        other.Spawn(b, Quaternion.identity);
        Run(1f);
        Shoot(2, other.transform.position + Vector3.up * 2f, -10f);
        Assert.False(Dead(other));
        Shoot(1, other.transform.position + Vector3.up * 2f, -10f);
        Assert.True(Dead(other) && !Dead(own));
        // A shell fired upward at 50 from high above the terrain must be gone within 0.3 s.
        Shoot(1, new Vector3(60, 695, 60), 50f);
        Assert.Empty(Object.FindObjectsOfType<ProjectileNT>());
        // With tank 2 destroyed, a shell owned by player 2 must still dig the terrain and be
        // removed.
        Object.Destroy(other.gameObject);
        ground = terrain.SampleHeight(middle);
        Shoot(2, middle + Vector3.up * (ground + 2f), -10f);
        Assert.True(terrain.SampleHeight(middle) < ground);
        Assert.Empty(Object.FindObjectsOfType<ProjectileNT>());
    }
}

public class TankTests : SceneTest
{
    public TankTests() : base(true) { }

    [Fact]
    public void TanksAreDrivenAndComeBackAtTheirTeamsSpawnPoint()
    {
        Run(3.5f);
        GameMode mode = GameModeManager.currentGameMode;
        Tank tank = GameManager.instance.GetTankByPlayerId(1);
        int team = mode.GetGroupIdForPlayer(1);
        Vector3 start = tank.transform.position;
        // Full drive for one second must move the tank more than 1 unit along its own forward
        // axis.
        Input.SetAxis("Drive", 1f);
        Run(1f);
        Input.SetAxis("Drive", 0f);
        Assert.True(Vector3.Dot(tank.transform.position - start, tank.transform.forward) > 1f);
        Input.PressButton("FirePrimary");
        Run(0.05f);
        // Single() fails unless exactly one shell was fired, and its light must take the team's
        // color.
        ProjectileNT shell = Object.FindObjectsOfType<ProjectileNT>().Single();
        Assert.Equal(mode.GetColorForGroup(team), shell.projectileLight.color);
        Object.Destroy(shell.gameObject);
        GameManager.instance.AddPlayer(new NetworkConnection { connectionId = 9 }, 0);
        // Player 2 kills player 1 twice in a row, yet the other team's score must read 1. Player 1
        // must still be dead (kinematic) at 2.9 s and back by 3.1 s at its team's spawn z: 98 for
        // group 0, 158 for group 1.
        tank.CmdKill(2);
        tank.CmdKill(2);
        Run(2.9f);
        Assert.Contains($"Team {2 - team} (1 players): 1/3", Hud());
        Assert.True(tank.GetComponent<Rigidbody>().isKinematic);
        Run(0.2f);
        Assert.False(tank.GetComponent<Rigidbody>().isKinematic);
        Assert.Equal(team == 0 ? 98f : 158f, tank.transform.position.z, 0.5f);
    }
}

public class JoinTests : SceneTest
{
    [Fact]
    public void AClientJoinsOverTheLoopbackAndLeaves()
    {
        Run(0.1f);
        GameNetworkManager client = new GameObject("Client").AddComponent<GameNetworkManager>();
        client.ClientConnect("127.0.0.1");
        RunUntil(() => GameManager.instance.GetTankByPlayerId(2) != null);
        Assert.Contains("Rank 1/2", Hud());
        // Retrying connects again as player 3, and player 2's tank must be gone.
        client.ClientConnectRetry();
        RunUntil(() => GameManager.instance.GetTankByPlayerId(3) != null);
        Assert.Null(GameManager.instance.GetTankByPlayerId(2));
        // After the disconnect only the host's tank remains, and two more steps let the HUD show
        // Rank 1/1.
        client.ClientDisconnect();
        RunUntil(() => GameManager.instance.GetTankList().Count == 1);
        Run(0.02f);
        Assert.Contains("Rank 1/1", Hud());
    }

    [Fact]
    public void DiscoveryListsEachHostOnce()
    {
        NetworkDiscoveryManager listener = new GameObject("Listener").AddComponent<NetworkDiscoveryManager>();
        int changes = 0;
        // Counts changes to the host list. After 3.5 s of game time the list must hold the
        // loopback address exactly once and have changed only once.
        listener.OnHostListChanged = () => changes++;
        listener.StartAsClient();
        RunUntil(() => Time.time > 3.5f);
        Assert.Equal(new[] { "127.0.0.1" }, listener.GetHostList());
        Assert.Equal(1, changes);
    }
}
