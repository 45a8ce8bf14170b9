/*
 * Drives the first ParticleSystem under this object on unscaled time and destroys the object once
 * every system has finished.
 */
using UnityEngine;

public class RealTimeParticle : MonoBehaviour {
    private ParticleSystem mps;
    private float old_time;
    private bool real_flag;

    void Start () {
        old_time = Time.realtimeSinceStartup;
        mps = GetComponentInChildren<ParticleSystem>();
	}

    void Update () {
        var nt = Time.realtimeSinceStartup;
        // Once time scale has been 0, the flag is never cleared. From then on each frame simulates
        // by the real elapsed seconds, children included, without restarting.
        if (Time.timeScale == 0)
        {
            real_flag = true;
        }

        if (real_flag)
        {
            var d = nt - old_time;
            mps.Simulate(d, true, false);
        }

        old_time = nt;

        if (mps.duration <= mps.time && !mps.loop)
        {
            bool will_destroy = true;
            var children = GetComponentsInChildren<ParticleSystem>();
            foreach (var c_mps in children)
            {
                // Any looping or unfinished system, including one on this object itself, keeps the
                // object alive.
                if (c_mps.duration > c_mps.time || c_mps.loop)
                {
                    will_destroy = false;
                    break;
                }
            }

            if (will_destroy)
            {
                Destroy(gameObject);
            }
        }
    }
}
