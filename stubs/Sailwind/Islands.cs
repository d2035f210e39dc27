// Stand-in for Sailwind's islands and ports: IslandHorizon, IslandDistanceTracker (distance to land), IslandSceneryScene, Port.
using System.Collections.Generic;
using UnityEngine;

// An island as seen from the sea.
public class IslandHorizon : MonoBehaviour
{
    public Vector3 GetPosition()
    {
        return transform.position;
    }
}

// Keeps GameState.distanceToLand: how far the player is from the nearest island, in metres.
public class IslandDistanceTracker : MonoBehaviour
{
    public static IslandDistanceTracker instance;

    public IslandHorizon[] islands = new IslandHorizon[0];

    private void Awake()
    {
        instance = this;
    }

    private void Update()
    {
        Transform player = Refs.observerMirror != null ? Refs.observerMirror
            : Refs.charController != null ? Refs.charController.transform : null;
        if (player == null || islands == null)
        {
            return;
        }
        float nearest = float.MaxValue;
        foreach (IslandHorizon isle in islands)
        {
            if (isle == null)
            {
                continue;
            }
            Vector3 d = isle.GetPosition() - player.position;
            d.y = 0f;
            nearest = Mathf.Min(nearest, d.magnitude);
        }
        GameState.distanceToLand = nearest;
    }
}

// Marks the root of an island's scenery scene.
public class IslandSceneryScene : MonoBehaviour
{
}

public class Port : MonoBehaviour
{
    public static Port[] ports = new Port[0];

    public string portName;

    public string GetPortName()
    {
        return portName;
    }

    // Each port joins the list as it wakes; ports gone since are dropped.
    private void Awake()
    {
        List<Port> all = new List<Port>();
        foreach (Port p in ports)
        {
            if (p != null)
            {
                all.Add(p);
            }
        }
        all.Add(this);
        ports = all.ToArray();
    }
}
