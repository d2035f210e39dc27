// Stand-in for Dangerous Waters' PirateShip: a pirate at sea with its state; the host sets one off your bow or clears them.
using System;
using UnityEngine;

namespace DangerousWaters
{
    public class PirateShip : MonoBehaviour
    {
        public PirateState State { get; set; }

        /// <summary>The host's pirate: one pirate ship in this state, this many metres off the bow of the ship
        /// you are on (or your last), with its nerve; an existing one is moved and keeps its nerve.</summary>
        public static PirateShip Spawn(string state, float distance)
        {
            PirateState parsed = (PirateState)Enum.Parse(typeof(PirateState), state, true);
            Transform boat = GameState.currentBoat != null ? GameState.currentBoat : GameState.lastBoat;
            if (boat == null)
            {
                throw new InvalidOperationException("There is no ship of yours for a pirate to come at.");
            }
            PirateShip ship = FindObjectOfType<PirateShip>();
            if (ship == null)
            {
                GameObject go = new GameObject("pirate ship");
                ship = go.AddComponent<PirateShip>();
                go.AddComponent<DWPirateNerve>();
            }
            ship.State = parsed;
            Vector3 ahead = boat.forward;
            ahead.y = 0f;
            ship.transform.position = boat.position + (ahead.sqrMagnitude > 1e-6f ? ahead.normalized : Vector3.forward) * distance;
            return ship;
        }

        /// <summary>The host's "pirate gone": every pirate ship leaves.</summary>
        public static void Clear()
        {
            foreach (PirateShip ship in FindObjectsOfType<PirateShip>())
            {
                Destroy(ship.gameObject);
            }
        }
    }
}
