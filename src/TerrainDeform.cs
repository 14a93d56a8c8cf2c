/*
 * Pairs a position with a whole-number radius as a plain value type, which is copied on
 * assignment.
 */
using UnityEngine;

public struct TerrainDeform
{
    public Vector3 _position;
    public int _radius;
}
