// Stand-in for Sailwind's Tavern (with its room board, roomUI) and TavernRumorsDude (the man who sells rumours).
using UnityEngine;

public class Tavern : MonoBehaviour
{
    public GameObject roomUI;  // the board where rooms are taken, at the bar
}

// Marks the tavern's rumour man.
public class TavernRumorsDude : MonoBehaviour
{
}
