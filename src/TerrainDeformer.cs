/*
 * Edits the heightmap of the terrain on the same object in three ways: craters carved around a
 * point, a flat fill, and a timed rise from a flat base back to the starting heights. Heights are
 * captured in Awake and written back in OnDestroy. Terrain data stores heights normalised to the
 * terrain's vertical size, so world heights are divided by size.y before they are written.
 */
using UnityEngine;

[RequireComponent(typeof(Terrain))]
public class TerrainDeformer : MonoBehaviour
{
    private Terrain terrain;    
    /// <summary>
    /// Serves as the goal of the growth animation and is restored on destroy.
    /// </summary>
    private float[,] initialTerrainHeightData;
    private float[,] growTerrainHeightData;
    private float growTerrainBaseHeight;
    private float growTerrainTime;
    private float growTerrainTimer;

    void Awake()
    {
        terrain = GetComponent<Terrain>();
        initialTerrainHeightData = terrain.terrainData.GetHeights(0, 0, terrain.terrainData.heightmapWidth, terrain.terrainData.heightmapHeight);
    }

    void OnDestroy()
    {
        // Undoes every deform, flatten and growth made through this component.
        terrain.terrainData.SetHeights(0, 0, initialTerrainHeightData);
    }

    public void Deform(Vector3 position, int radius, float depthMultiplier)
    {
        // This scales world units from the terrain's corner to heightmap samples. For example, a
        // heightmap 513 samples wide over a terrain 1000 wide gives 0.513 samples per unit.
        Vector2 pixelCorrect = new Vector2(terrain.terrainData.heightmapWidth / terrain.terrainData.size.x, terrain.terrainData.heightmapHeight / terrain.terrainData.size.z);
        Vector2 pos = new Vector2((position.x - transform.position.x) * pixelCorrect.x, (position.z - transform.position.z) * pixelCorrect.y);

        // The patch is a square reaching radius samples each way from the impact, and radius is
        // counted in samples, not world units.
        int startX = (int)pos.x - radius;
        int startZ = (int)pos.y - radius;
        int width = radius * 2;
        int depth = radius * 2;

        // The clamps keep the sample indices within the heightmap.
        if (startX < 0)
            startX = 0;
        if (startX >= terrain.terrainData.heightmapWidth)
            startX = terrain.terrainData.heightmapWidth - 1;
        if (startZ < 0)
            startZ = 0;
        if (startZ >= terrain.terrainData.heightmapHeight)
            startZ = terrain.terrainData.heightmapHeight - 1;

        // For a heightmap 513 samples wide, an impact at sample 510 with radius 10 starts at 500;
        // 500 + 20 passes the edge, so width shrinks to 13 and covers samples 500 to 512.
        if (startX + width >= terrain.terrainData.heightmapWidth)
            width = terrain.terrainData.heightmapWidth - startX;
        if (startZ + depth >= terrain.terrainData.heightmapHeight)
            depth = terrain.terrainData.heightmapHeight - startZ;

        float[,] heights = terrain.terrainData.GetHeights(startX, startZ, width, depth);
        for (int w = 0; w < width; ++w)
        {
            for (int d = 0; d < depth; ++d)
            {
                // gets the vector from this point to point of impact
                Vector2 nodePosition = new Vector2(startX + w, startZ + d);
                Vector2 distVector = nodePosition - pos;
                
                // Depth falls off linearly with distance from the impact and reaches zero at
                // radius, so corner samples beyond radius stay unchanged.
                float fractionalDepthMag = (radius - distVector.magnitude);

                if (fractionalDepthMag < 0.0f)
                    fractionalDepthMag = 0.0f;

                // Turns sample units into a normalised height: with radius 10, distance 4, size.y
                // 600 and a multiplier of 0.4, the sample drops by 6 / 600 * 0.4 = 0.004.
                fractionalDepthMag /= terrain.terrainData.size.y;

                // multiply by the desired depth and apply
                fractionalDepthMag *= depthMultiplier;

                // Height arrays are indexed row first, by z and then by x.
                heights[d, w] -= fractionalDepthMag;
            }
        }

        terrain.terrainData.SetHeights(startX, startZ, heights);
    }

    public void Flatten(float height)
    {
        float[,] heights = terrain.terrainData.GetHeights(0, 0, terrain.terrainData.heightmapWidth, terrain.terrainData.heightmapHeight);
        for (int i = 0; i < terrain.terrainData.heightmapWidth; ++i)
        {
            for (int j = 0; j < terrain.terrainData.heightmapHeight; ++j)
            {
                heights[j, i] = height / terrain.terrainData.size.y;
            }
        }

        terrain.terrainData.SetHeights(0, 0, heights);
    }


    public void GrowTerrain(float baseHeight, float time)
    {
        growTerrainBaseHeight = baseHeight / terrain.terrainData.size.y;
        growTerrainHeightData = terrain.terrainData.GetHeights(0, 0, terrain.terrainData.heightmapWidth, terrain.terrainData.heightmapHeight);
        for (int i = 0; i < terrain.terrainData.heightmapWidth; ++i)
        {
            for (int j = 0; j < terrain.terrainData.heightmapHeight; ++j)
            {
                growTerrainHeightData[j, i] = growTerrainBaseHeight;
            }
        }

        terrain.terrainData.SetHeights(0, 0, growTerrainHeightData);
        growTerrainTime = time;
        // With a time of zero the timer never runs, and the terrain stays at the flat base.
        growTerrainTimer = time;        
    }

    void Update()
    {
        if (growTerrainTimer > 0.0f)
        {
            growTerrainTimer -= Time.deltaTime;

            // Clamping makes the last frame land exactly on the starting heights before the timer
            // stops.
            if (growTerrainTimer <= 0.0f)
                growTerrainTimer = 0.0f;

            float interp = 1.0f - (growTerrainTimer / growTerrainTime);

            for (int i = 0; i < terrain.terrainData.heightmapWidth; ++i)
            {
                for (int j = 0; j < terrain.terrainData.heightmapHeight; ++j)
                {
                    // Lerps toward the heights captured in Awake, so the terrain rises from the
                    // base back to its original shape.
                    growTerrainHeightData[j, i] = Mathf.Lerp(growTerrainBaseHeight, initialTerrainHeightData[j, i], interp);
                }
            }

            terrain.terrainData.SetHeights(0, 0, growTerrainHeightData);
        }
    }

}
