// Stand-in for Sailwind's FloatingOriginManager: shifts the whole world back towards the origin, and maps shifted and real positions.
using UnityEngine;

public class FloatingOriginManager : MonoBehaviour
{
    public static FloatingOriginManager instance;

    public float shiftDistance = 1000f;   // the player this far out, the world shifts
    public float metresPerDegree = 9000f; // on the chart
    public Vector3 globeOrigin;           // longitude (x) and latitude (z) of the real origin

    private bool _shiftNext;

    private void Awake()
    {
        instance = this;
    }

    // Where a point of the shifted scene really is: the shifting world started at the origin.
    public Vector3 ShiftingPosToRealPos(Vector3 pos)
    {
        return Refs.shiftingWorld != null ? pos - Refs.shiftingWorld.position : pos;
    }

    public Vector3 RealPosToShiftingPos(Vector3 pos)
    {
        return Refs.shiftingWorld != null ? pos + Refs.shiftingWorld.position : pos;
    }

    // Longitude (x) and latitude (z) on the chart.
    public Vector3 GetGlobeCoords(Transform t)
    {
        Vector3 real = ShiftingPosToRealPos(t.position);
        return new Vector3(globeOrigin.x + real.x / metresPerDegree, 0f, globeOrigin.z + real.z / metresPerDegree);
    }

    // Asks for a shift: it is made next frame, and waitingForShift holds until it is done.
    public void ShiftNow()
    {
        GameState.waitingForShift = true;
        _shiftNext = true;
    }

    private void Update()
    {
        if (_shiftNext)
        {
            _shiftNext = false;
            Shift();
            return;
        }
        GameState.waitingForShift = false;
        Transform player = Refs.charController != null ? Refs.charController.transform : null;
        if (player != null && new Vector2(player.position.x, player.position.z).magnitude > shiftDistance)
        {
            ShiftNow();
        }
    }

    // Every root object moves back by the player's place across the sea, so the player is at the origin again.
    private void Shift()
    {
        Transform player = Refs.charController != null ? Refs.charController.transform : null;
        if (player == null)
        {
            return;
        }
        Vector3 by = new Vector3(player.position.x, 0f, player.position.z);
        foreach (Transform t in FindObjectsOfType<Transform>())
        {
            if (t.parent == null)
            {
                t.position -= by;
            }
        }
    }
}
