/*
 * Tests single parts. PartTests builds bare terrain, deformer and camera objects without the scene
 * and quits the player loop after each test. ScenePartTests uses the full scene to test the hover
 * engine, the input manager and game mode creation. The Terrain helper makes an n × n heightmap
 * with the ramp (x + z) / 100 on a terrain 10 high, so sample (8, 8) starts at 0.16. H and All
 * read samples back through GetHeights and compare them to four decimals.
 */
using System;
using UnityEngine;
using Xunit;
using F = PlayerInputManager.InputFunction;
using M = GameModeManager.GameModeType;
using Object = UnityEngine.Object;

public class PartTests : IDisposable
{
    public void Dispose() => PlayerLoop.Quit();

    static TerrainData Terrain(int n, float size, out TerrainDeformer deformer)
    {
        TerrainData data = new TerrainData { heightmapResolution = n, size = new Vector3(size, 10, size) };
        float[,] h = new float[n, n];
        for (int z = 0; z < n; z++)
            for (int x = 0; x < n; x++)
                h[z, x] = (x + z) / 100f;
        data.SetHeights(0, 0, h);
        GameObject g = new GameObject("Terrain");
        g.AddComponent<Terrain>().terrainData = data;
        deformer = g.AddComponent<TerrainDeformer>();
        return data;
    }

    static float H(TerrainData data, int x, int z) => data.GetHeights(x, z, 1, 1)[0, 0];

    static void All(TerrainData data, Func<int, int, float> f)
    {
        for (int z = 0; z < data.heightmapHeight; z++)
            for (int x = 0; x < data.heightmapWidth; x++)
                Assert.Equal(f(x, z), H(data, x, z), 4);
    }

    [Fact]
    public void TerrainDeformsFlattensGrowsAndRestores()
    {
        TerrainData data = Terrain(17, 17, out TerrainDeformer deformer);
        // Deforming at (8, 0, 8) with 3 and 1 must lower the center sample by 0.3 and its neighbor
        // (9, 8) by 0.2, and leave (5, 5) at its ramp height of 0.1.
        deformer.Deform(new Vector3(8, 0, 8), 3, 1);
        Assert.Equal(0.16f - 0.3f, H(data, 8, 8), 4);
        Assert.Equal(0.17f - 0.2f, H(data, 9, 8), 4);
        Assert.Equal(0.1f, H(data, 5, 5), 4);
        // On a terrain 10 high, Flatten(5) and GrowTerrain(2, 1) give 0.5 and 0.2. The grown
        // terrain then returns to the ramp within 1 s, and at 0.5 s it is halfway: 0.2 + (0.16 −
        // 0.2) / 2 = 0.18 at (8, 8).
        deformer.Flatten(5);
        All(data, (x, z) => 0.5f);
        deformer.GrowTerrain(2, 1);
        All(data, (x, z) => 0.2f);
        PlayerLoop.Step(0.5f);
        Assert.Equal(0.18f, H(data, 8, 8), 4);
        PlayerLoop.Step(0.5f);
        All(data, (x, z) => (x + z) / 100f);
        // Destroying the deformer after a flatten must put the ramp back.
        deformer.Flatten(5);
        Object.Destroy(deformer.gameObject);
        PlayerLoop.Step(0.02f);
        All(data, (x, z) => (x + z) / 100f);
    }

    [Fact]
    public void DeformClampsToTheHeightmap()
    {
        TerrainData data = Terrain(33, 256, out TerrainDeformer deformer);
        // Deforms near the far corner must stay inside the heightmap and still lower the corner
        // samples below their ramp values of 0.64 and 1.24.
        deformer.Deform(new Vector3(250, 0, 250), 4, 1);
        Assert.True(H(data, 32, 32) < 0.64f);
        data = Terrain(65, 16, out deformer);
        deformer.Deform(new Vector3(15, 0, 15), 4, 1);
        Assert.True(H(data, 62, 62) < 1.24f);
        data = Terrain(17, 17, out deformer);
        // The deform point is taken relative to the terrain: moved to (100, 0, 100), a deform at
        // (108, 0, 108) must lower sample (8, 8) exactly as at the origin.
        deformer.transform.position = new Vector3(100, 0, 100);
        deformer.Deform(new Vector3(108, 0, 108), 3, 1);
        Assert.Equal(0.16f - 0.3f, H(data, 8, 8), 4);
    }

    [Fact]
    public void CameraFollowsItsAnchorUntilUnset()
    {
        FollowCam cam = new GameObject("Camera").AddComponent<FollowCam>();
        Transform position = new GameObject("Position").transform, target = new GameObject("Target").transform;
        // The target lies 4 units along +x from the position, so after one step the camera must
        // sit at the position and look along Vector3.right. Once the anchor is unset, the camera
        // stays put.
        position.position = new Vector3(1, 2, 3);
        target.position = new Vector3(5, 2, 3);
        cam.SetAnchor(new FollowCam.Anchor { position = position, target = target });
        PlayerLoop.Step(0.02f);
        Assert.True(Vector3.Distance(position.position, cam.transform.position) < 1e-4f);
        Assert.True(Vector3.Distance(Vector3.right, cam.transform.forward) < 1e-4f);
        cam.SetAnchor(null);
        position.position = new Vector3(9, 9, 9);
        PlayerLoop.Step(0.02f);
        Assert.True(Vector3.Distance(new Vector3(1, 2, 3), cam.transform.position) < 1e-4f);
    }
}

public class ScenePartTests : SceneTest
{
    static Rigidbody Engine(float x, float above)
    {
        // Places the engine a given height above the ground found by a downward raycast at z =
        // 128, with gravity off so that only the hover forces act.
        Physics.Raycast(new Vector3(x, 400, 128), -Vector3.up, out RaycastHit ground);
        GameObject g = new GameObject("Engine");
        g.transform.position = ground.point + Vector3.up * above;
        Rigidbody body = g.AddComponent<Rigidbody>();
        body.useGravity = false;
        HoverEngine engine = g.AddComponent<HoverEngine>();
        engine.physicsBody = body;
        engine.hoverHeight = 2;
        engine.hoverHeightBounce = 0.5f;
        engine.stableHoverForce = 1;
        engine.raiseHoverForce = 2;
        engine.lowerHoverForce = 0.5f;
        return body;
    }

    [Fact]
    public void HoverEngineRaisesOnlyBelowTheBand()
    {
        Run(3.2f);
        Rigidbody stable = Engine(128, 1.8f), raise = Engine(131, 1.2f);
        PlayerLoop.Step(0.02f);
        // With mass 1 and no drag, one 0.02 s step gives v = F·dt. That means a force of 1 for the
        // engine at 1.8, inside hoverHeight 2 ± 0.5, and a force of 2 for the engine at 1.2, below
        // that band.
        Assert.Equal(0.02f, stable.velocity.y, 4);
        Assert.Equal(0.04f, raise.velocity.y, 4);
    }

    [Fact]
    public void InputSmoothsSnapsFiresOnceAndClears()
    {
        PlayerInputManager input = PlayerInputManager.Instance;
        void Press()
        {
            foreach (string axis in new[] { "Drive", "Turn", "Strafe", "TurnTurret", "MoveBarrel" })
                Input.SetAxis(axis, 1);
            Input.PressButton("FirePrimary");
            PlayerLoop.Step(0.25f);
        }
        Press();
        // After 0.25 s, Drive has ramped to 0.25 while TurnTurret has jumped to 1. Fire reads 1
        // only on the step in which it was pressed.
        Assert.Equal(0.25f, input.GetInput(F.DRIVE));
        Assert.Equal(1f, input.GetInput(F.TURN_TURRET));
        Assert.Equal(1f, input.GetInput(F.FIRE_PRIMARY));
        PlayerLoop.Step(0.25f);
        Assert.Equal(0f, input.GetInput(F.FIRE_PRIMARY));
        // Without focus, and again with BlockInput set, the same presses must leave every input at
        // 0.
        PlayerLoop.Focus(false);
        Press();
        for (F f = 0; f < F.NUM_INPUTS; f++)
            Assert.Equal(0f, input.GetInput(f));
        PlayerLoop.Focus(true);
        input.BlockInput = true;
        Press();
        for (F f = 0; f < F.NUM_INPUTS; f++)
            Assert.Equal(0f, input.GetInput(f));
    }

    [Fact]
    public void CreateGameModeMakesTheRegisteredModeOrNull()
    {
        // The team mode becomes current, while GAMEMODE_NONE must yield null.
        GameObject mode = GameModeManager.instance.CreateGameMode(M.GAMEMODE_TEAMDEATHMATCH);
        Assert.Same(mode.GetComponent<TeamDeathMatch>(), GameModeManager.currentGameMode);
        Assert.Equal(M.GAMEMODE_TEAMDEATHMATCH, GameModeManager.currentGameMode.gameModeType);
        Assert.Null(GameModeManager.instance.CreateGameMode(M.GAMEMODE_NONE));
    }
}
