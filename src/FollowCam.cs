/*
 * Each frame, once an anchor is set, moves the camera to the anchor's position transform and turns
 * it toward the anchor's target, using world up.
 */
using UnityEngine;
using System;

[RequireComponent(typeof(Camera))]
public class FollowCam : MonoBehaviour
{
    [Serializable]
    public class Anchor
    {
        public Transform position;
        public Transform target;
    }

    private Anchor currentAnchor;

    void Start()
    {

    }

    public void SetAnchor(Anchor anchor)
    {
        currentAnchor = anchor;
    }

    void Update()
    {
        // Null until SetAnchor is called, so the camera stays where it is until then.
        if (currentAnchor != null)
        {
            transform.position = currentAnchor.position.position;
            transform.LookAt(currentAnchor.target, Vector3.up);
        }
    }
}
