// Stand-in for Unity's physics and terrain (not the engine): plain rigid bodies, a heightfield, spheres and trigger boxes.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum ForceMode
    {
        /// <summary>
        /// Only Force is defined here, while Unity's ForceMode also has Acceleration, Impulse and
        /// VelocityChange. AddForce and AddForceAtPosition ignore the mode argument.
        /// </summary>
        Force
    }

    public class Rigidbody : Component
    {
        public float mass = 1f, drag, angularDrag = 0.05f;
        public bool useGravity = true, isKinematic;
        public Vector3 velocity, angularVelocity;
        internal Vector3 force, torque;
        internal readonly HashSet<Object> touching = new HashSet<Object>();

        public void AddForce(Vector3 f, ForceMode mode = ForceMode.Force) => force += f;

        public void AddForceAtPosition(Vector3 f, Vector3 position, ForceMode mode = ForceMode.Force)
        {
            force += f;
            torque += Vector3.Cross(position - transform.position, f);
        }

        public Vector3 GetPointVelocity(Vector3 point) => velocity + Vector3.Cross(angularVelocity, point - transform.position);
    }

    public class Collider : Component
    {
        public bool isTrigger;
    }

    public class SphereCollider : Collider
    {
        public float radius = 0.5f;
        internal float worldRadius => radius * Math.Max(transform.lossyScale.x, Math.Max(transform.lossyScale.y, transform.lossyScale.z));
    }

    public class BoxCollider : Collider
    {
        public Vector3 size = Vector3.one;

        // Axis-aligned: the box's rotation is not taken into account.
        internal bool Contains(Vector3 p)
        {
            Vector3 half = Vector3.Scale(transform.lossyScale, size) / 2f, d = p - transform.position;
            return Math.Abs(d.x) <= half.x && Math.Abs(d.y) <= half.y && Math.Abs(d.z) <= half.z;
        }
    }

    public class Collision
    {
        public GameObject gameObject;
    }

    public struct RaycastHit
    {
        public float distance;
        public Vector3 point;
    }

    public struct LayerMask
    {
        static readonly Dictionary<string, int> layers = new Dictionary<string, int>();

        // Each new name gets the next free layer from 8.
        public static int NameToLayer(string layerName)
        {
            // Unity returns -1 for a layer name that is not defined, while here no name fails.
            if (!layers.TryGetValue(layerName, out int layer))
                layers[layerName] = layer = 8 + layers.Count;
            return layer;
        }
    }

    public static class Physics
    {
        public static Vector3 gravity = new Vector3(0, -9.81f, 0);

        // Hits the terrain only.
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = 1000f)
        {
            hitInfo = default;
            List<Terrain> terrains = Live<Terrain>();
            Vector3 dir = direction.normalized;
            if (Ground(terrains, origin) >= origin.y)
                return false;
            for (float d = 0.25f; d <= maxDistance; d += 0.25f)
            {
                if (Ground(terrains, origin + dir * d) < (origin + dir * d).y)
                    continue;
                float low = d - 0.25f;
                for (int i = 0; i < 12; i++)
                {
                    float mid = (low + d) / 2f;
                    if (Ground(terrains, origin + dir * mid) < (origin + dir * mid).y)
                        low = mid;
                    else
                        d = mid;
                }
                hitInfo.distance = d;
                hitInfo.point = origin + dir * d;
                return true;
            }
            return false;
        }

        static float Ground(List<Terrain> terrains, Vector3 p)
        {
            float ground = float.NegativeInfinity;
            foreach (Terrain t in terrains)
                if (t.Covers(p))
                    ground = Math.Max(ground, t.SampleHeight(p) + t.transform.position.y);
            return ground;
        }

        static List<T> Live<T>() => PlayerLoop.Live().OfType<T>().ToList();

        internal static void Simulate(float dt)
        {
            List<Rigidbody> bodies = Live<Rigidbody>().Where(b => !b.isKinematic && !b.gameObject.destroyPending).ToList();
            foreach (Rigidbody b in bodies)
            {
                SphereCollider sphere = b.GetComponent<SphereCollider>();
                float r = sphere != null ? sphere.worldRadius : 1f;
                b.velocity = (b.velocity + (b.force / b.mass + (b.useGravity ? gravity : Vector3.zero)) * dt) * Mathf.Clamp01(1f - b.drag * dt);
                b.angularVelocity = (b.angularVelocity + b.torque / (0.4f * b.mass * r * r) * dt) * Mathf.Clamp01(1f - b.angularDrag * dt);
                b.force = b.torque = Vector3.zero;
                b.transform.position += b.velocity * dt;
                float w = b.angularVelocity.magnitude;
                if (w > 0f)
                    b.transform.rotation = Quaternion.AngleAxis(w * dt * Mathf.Rad2Deg, b.angularVelocity) * b.transform.rotation;
            }
            List<Terrain> terrains = Live<Terrain>();
            List<Collider> colliders = Live<Collider>();
            foreach (Rigidbody b in bodies)
            {
                SphereCollider sphere = b.GetComponent<SphereCollider>();
                if (sphere == null || b.gameObject.destroyPending)
                    continue;
                Vector3 p = b.transform.position;
                float r = sphere.worldRadius;
                // A body that touches the terrain rests on it.
                foreach (Terrain t in terrains)
                {
                    float ground = t.Covers(p) ? t.SampleHeight(p) + t.transform.position.y : float.NegativeInfinity;
                    if (p.y - r <= ground)
                    {
                        b.transform.position = new Vector3(p.x, ground + r, p.z);
                        b.velocity = new Vector3(b.velocity.x, Math.Max(b.velocity.y, 0f), b.velocity.z);
                    }
                    Touch(b, t, p.y - r <= ground, t.gameObject);
                }
                foreach (Collider c in colliders)
                {
                    if (c.gameObject == b.gameObject)
                        continue;
                    // Only box triggers are checked, and only OnTriggerExit is sent. Unity also
                    // sends OnTriggerEnter and OnTriggerStay and also handles other trigger
                    // shapes.
                    if (c is BoxCollider box && c.isTrigger)
                    {
                        // OnTriggerExit when the body leaves a trigger box it was in.
                        if (box.Contains(p))
                            b.touching.Add(c);
                        else if (b.touching.Remove(c))
                            b.gameObject.Send("OnTriggerExit", c);
                    }
                    else if (c is SphereCollider other && !c.isTrigger)
                        Touch(b, c, Vector3.Distance(p, other.transform.position) <= r + other.worldRadius, c.gameObject);
                }
            }
        }

        // OnCollisionEnter when a body first touches a collider.
        static void Touch(Rigidbody b, Object with, bool touches, GameObject other)
        {
            // Only OnCollisionEnter is sent, while Unity also sends OnCollisionStay and
            // OnCollisionExit. Here spheres that touch are not pushed apart; only the terrain
            // moves a body.
            if (!touches)
                b.touching.Remove(with);
            else if (b.touching.Add(with) && !b.gameObject.destroyPending)
                b.gameObject.Send("OnCollisionEnter", new Collision { gameObject = other });
        }
    }

    public class Terrain : Component
    {
        public TerrainData terrainData;

        public float SampleHeight(Vector3 worldPosition)
        {
            Vector3 p = worldPosition - transform.position;
            return terrainData.Height(p.x / terrainData.size.x, p.z / terrainData.size.z);
        }

        internal bool Covers(Vector3 p)
        {
            Vector3 local = p - transform.position;
            return local.x >= 0 && local.z >= 0 && local.x <= terrainData.size.x && local.z <= terrainData.size.z;
        }
    }

    // Heights are kept [z, x] and normalized by size.y, as in Unity.
    public class TerrainData : Object
    {
        float[,] heights = new float[1, 1];
        public Vector3 size = Vector3.one;

        public int heightmapResolution
        {
            get => heights.GetLength(0);
            // Any value is accepted here, while Unity rounds the resolution to a power of two plus
            // one between 33 and 4097.
            set => heights = new float[value, value];
        }

        public int heightmapWidth => heights.GetLength(1);
        public int heightmapHeight => heights.GetLength(0);

        public float[,] GetHeights(int xBase, int yBase, int width, int height)
        {
            Check(xBase, yBase, width, height);
            float[,] result = new float[height, width];
            for (int z = 0; z < height; z++)
                for (int x = 0; x < width; x++)
                    result[z, x] = heights[yBase + z, xBase + x];
            return result;
        }

        public void SetHeights(int xBase, int yBase, float[,] values)
        {
            Check(xBase, yBase, values.GetLength(1), values.GetLength(0));
            for (int z = 0; z < values.GetLength(0); z++)
                for (int x = 0; x < values.GetLength(1); x++)
                    heights[yBase + z, xBase + x] = values[z, x];
        }

        void Check(int xBase, int yBase, int width, int height)
        {
            if (xBase < 0 || yBase < 0 || width < 0 || height < 0 || xBase + width > heightmapWidth || yBase + height > heightmapHeight)
                throw new ArgumentException("the region lies outside the heightmap");
        }

        // World height at normalized coordinates, interpolated between samples.
        internal float Height(float u, float v)
        {
            float fx = Mathf.Clamp01(u) * (heightmapWidth - 1), fz = Mathf.Clamp01(v) * (heightmapHeight - 1);
            int x = Math.Min((int)fx, heightmapWidth - 2), z = Math.Min((int)fz, heightmapHeight - 2);
            float tx = fx - x, tz = fz - z;
            float h = (heights[z, x] * (1 - tx) + heights[z, x + 1] * tx) * (1 - tz) + (heights[z + 1, x] * (1 - tx) + heights[z + 1, x + 1] * tx) * tz;
            return h * size.y;
        }

        public Vector3 GetInterpolatedNormal(float x, float y)
        {
            float du = 1f / (heightmapWidth - 1), dv = 1f / (heightmapHeight - 1);
            float dx = (Height(x + du, y) - Height(x - du, y)) / (2 * du * size.x);
            float dz = (Height(x, y + dv) - Height(x, y - dv)) / (2 * dv * size.z);
            return new Vector3(-dx, 1f, -dz).normalized;
        }
    }
}
