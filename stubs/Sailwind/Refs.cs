// Stand-in for Sailwind's Refs and GameState: the game-wide references and state, set by the world.
using System.Collections.Generic;
using UnityEngine;

public static class Refs
{
    public static CharacterController charController;  // the player's body
    public static Transform observerMirror;            // the player's eyes
    public static Transform[] islands;                 // each island by its scene index
    public static Transform shiftingWorld;             // the root the floating origin moves
}

public static class GameState
{
    public static bool playing;
    public static bool currentlyLoading;
    public static int loadingScenes;                    // scenes still loading
    public static int day;                              // rolled over by Sun
    public static Transform currentBoat;                // the boat the player stands on
    public static Transform lastBoat;
    public static Transform lastOwnedBoat;
    public static Collider currentHouse;                // the house the player stands in
    public static Shipyard currentShipyard;             // the shipyard open, if any
    public static float distanceToLand;                 // metres, kept by IslandDistanceTracker
    public static float rainIntensity;                  // kept by WeatherStorms
    public static bool onRatlines;
    public static bool sleeping;
    public static bool waitingForShift;                 // a floating origin shift under way
    public static Dictionary<string, string> modData = new Dictionary<string, string>();
}

// A shipyard with a boat hauled out in it.
public class Shipyard : MonoBehaviour
{
    public GameObject currentBoat;

    public GameObject GetCurrentBoat()
    {
        return currentBoat;
    }
}
