// Stand-in for the game's own motion of ships and player each frame (host side): ships make way and float, the player is carried.
using UnityEngine;

namespace StandIn
{
    /// <summary>
    /// Each fixed step every ship goes her way (her Rigidbody's velocity) and keeps to the water: flung up she falls
    /// back, sunk she goes down 8 m, recovered she is afloat again. Each frame the player is carried with the deck or
    /// ground he stands on, and his eyes with him.
    /// </summary>
    public class WorldTick : MonoBehaviour
    {
        internal const float Gravity = 9.81f;
        internal const float SunkDepth = 8f;

        private void FixedUpdate()
        {
            float dt = Time.deltaTime;
            foreach (BoatRefs boat in FindObjectsOfType<BoatRefs>())
            {
                Rigidbody body = boat.GetComponent<Rigidbody>();
                if (body == null)
                {
                    continue;
                }
                BoatDamage hull = boat.GetComponent<BoatDamage>();
                float rest = Crest.SampleHeightHelper.SeaLevel - (hull != null && hull.sunk ? SunkDepth : 0f);
                Vector3 v = body.velocity;
                Vector3 p = boat.transform.position + new Vector3(v.x, 0f, v.z) * dt;
                if (p.y > rest + 1e-4f || v.y > 0f)
                {
                    v.y -= Gravity * dt;
                    p.y += v.y * dt;
                    if (p.y <= rest && v.y <= 0f)
                    {
                        p.y = rest;
                        v.y = 0f;
                    }
                }
                else
                {
                    p.y = rest;   // recovered: afloat again
                }
                boat.transform.position = p;
                body.velocity = v;
            }
        }

        private void Update()
        {
            Player.Carry();
        }
    }
}
