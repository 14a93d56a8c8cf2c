/*
 * Keeps a rigidbody hovering near a set height by casting a ray down from this point each physics
 * step and pushing up at this point.
 */
using UnityEngine;

public class HoverEngine : MonoBehaviour
{
    public Rigidbody physicsBody;
    public float hoverHeight;
    public float hoverHeightBounce;

    public float stableHoverForce;
    public float raiseHoverForce;
    public float lowerHoverForce;

    public float currentHeight { get; private set; }

    void FixedUpdate()
    {
        RaycastHit hit;

        if (GameManager.instance.IsGameRunning() && Physics.Raycast(transform.position, -transform.up, out hit))
        {
            currentHeight = hit.distance;

            float height = hoverHeight - currentHeight;
            float hoverForceApplied = stableHoverForce;

            // With hoverHeight 2 and bounce 0.5, a hit at 1.2 picks raiseHoverForce, a hit at 2.8
            // picks lowerHoverForce, and a hit at 2.3 picks stableHoverForce.
            if (hit.distance < hoverHeight - hoverHeightBounce)
            {
                hoverForceApplied = raiseHoverForce;
            }
            else if (hit.distance > hoverHeight + hoverHeightBounce)
            {
                hoverForceApplied = lowerHoverForce;
            }

            // Force is added only while the point's vertical travel this step stays below the
            // remaining gap to hoverHeight.
            if (physicsBody.GetPointVelocity(transform.position).y * Time.fixedDeltaTime < height)
            {
                physicsBody.AddForceAtPosition(transform.up * hoverForceApplied, transform.position, ForceMode.Force);
            }
        }        
    }    
}
