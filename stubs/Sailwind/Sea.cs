// Stand-in for Sailwind's OceanFishes: the fish to be caught where a boat is.
using UnityEngine;

public class OceanFishes : MonoBehaviour
{
    public static OceanFishes instance;

    public GameObject[] fishes = new GameObject[0];  // the fish (item prefabs) of these waters

    private void Awake()
    {
        instance = this;
    }

    // A fish of the waters the boat is in; null when there are none.
    public GameObject GetFish(Transform boat)
    {
        if (fishes == null || fishes.Length == 0)
        {
            return null;
        }
        return fishes[Random.Range(0, fishes.Length)];
    }
}
