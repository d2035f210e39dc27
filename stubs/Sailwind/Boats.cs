// Stand-in for Sailwind's boat parts: BoatRefs, BoatDamage, Mast and PurchasableBoat.
using UnityEngine;

// What a boat is made of: her model, the walking copy of her deck colliders, and her masts.
public class BoatRefs : MonoBehaviour
{
    public Transform boatModel;
    public Transform walkCol;
    public Mast[] masts = new Mast[0];
}

// A boat's hull: it floods, sinks, and is recovered.
public class BoatDamage : MonoBehaviour
{
    public float waterLevel;  // how full of water she is, 0 to 1
    public bool sunk;

    public void Sink()
    {
        waterLevel = 1f;
        sunk = true;
    }

    public void Recover()
    {
        waterLevel = 0f;
        sunk = false;
    }

    private void Update()
    {
        if (waterLevel >= 1f)
        {
            sunk = true;
        }
    }
}

// Marks one mast of a boat.
public class Mast : MonoBehaviour
{
}

// A boat or house that can be bought.
public class PurchasableBoat : MonoBehaviour
{
    public bool isHouse;
    public bool purchased;

    public bool isPurchased()
    {
        return purchased;
    }
}
