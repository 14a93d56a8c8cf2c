using UnityEngine;

public class Explosion : MonoBehaviour
{
    public ParticleSystem explosionParticles;

    // Use this for initialization
    void Start()
    {

    }

    /// <summary>
    /// The radius and colour are not used here; only the particle system plays.
    /// </summary>
    public void Explode(int radius, Color color)
    {

        explosionParticles.Play();
    }

    // Update is called once per frame
    void Update()
    {

    }

    /// <summary>
    /// This becomes true once the particles stop playing.
    /// </summary>
    public bool IsFinished()
    {
        return !explosionParticles.isPlaying;
    }

}
