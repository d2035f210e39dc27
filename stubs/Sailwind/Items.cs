// Stand-in for Sailwind's items: PickupableItem, ShipItem and its kinds (food, bed, bottle, crate), FoodState, Good and BowlItem.
using System.Linq;
using UnityEngine;

// Anything the player can pick up.
public class PickupableItem : GoPointerButton
{
    public GoPointer held;  // the hand that holds it, if any
}

// An item of the ship's: how much is left, whether it is paid for, and the boat it lies on.
public class ShipItem : PickupableItem
{
    public float health = 1f;          // how much of it is left (units, for a bottle or bowl)
    public float amount;               // for food, how far it is cooked: 0 raw, 1 done
    public bool sold;                  // paid for: yours
    public Transform currentActualBoat;

    public void DestroyItem()
    {
        if (held != null)
        {
            held.DropItem();
        }
        Destroy(gameObject);
    }

    // It lies on the boat or house it is placed in. Let go loose in the world, it falls to the floor under it (past anyone
    // standing there); on a ship's deck it lies on her from then on (in her model, where the walk copy's deck is), and on
    // a house's floor in the house.
    protected void Update()
    {
        RaycastHit floor = held != null || transform.parent != null ? default(RaycastHit)
            : Physics.RaycastAll(transform.position, Vector3.down, 50f, ~0, QueryTriggerInteraction.Ignore)
                .Where(h => !(h.collider is CharacterController)).OrderBy(h => h.distance).FirstOrDefault();
        if (floor.collider != null)
        {
            BoatRefs under = floor.collider.GetComponentInParent<BoatRefs>();
            transform.position = floor.point + Vector3.up * transform.lossyScale.y * 0.5f;
            if (under != null && under.walkCol != null && floor.collider.transform.IsChildOf(under.walkCol) && under.boatModel != null)
            {
                transform.position = under.boatModel.TransformPoint(under.walkCol.InverseTransformPoint(transform.position));
                transform.SetParent(under.boatModel, true);
            }
            PurchasableBoat house = floor.collider.GetComponentInParent<PurchasableBoat>();
            if (house != null && house.isHouse)
            {
                transform.SetParent(house.transform, true);
            }
        }
        BoatRefs boat = GetComponentInParent<BoatRefs>();
        PurchasableBoat home = GetComponentInParent<PurchasableBoat>();
        currentActualBoat = boat != null ? boat.transform : home != null && home.isHouse ? home.transform : null;
    }
}

public class ShipItemFood : ShipItem
{
    public float energy = 20f;   // what the whole item gives, cooked if it wants cooking
    public int bites = 1;
    public bool needsCooking;    // fish and meat that are eaten cooked

    public bool ShowRaw()
    {
        return needsCooking && amount < 1f;
    }

    // Raw food gives half.
    private float Cooked()
    {
        return ShowRaw() ? 0.5f : 1f;
    }

    public float GetEnergyPerBite()
    {
        return energy / Mathf.Max(1, bites) * Cooked();
    }

    // x: what what is left gives now; y: what it would give cooked.
    public Vector2 GetActualAndPotentialEnergy()
    {
        float left = energy * Mathf.Clamp01(health);
        return new Vector2(left * Cooked(), left);
    }
}

public class ShipItemBed : ShipItem
{
}

public class ShipItemCrate : ShipItem
{
}

// A bottle, jar or bowl: health is how many units it holds.
public class ShipItemBottle : ShipItem
{
    public float capacity = 1f;

    public float GetCapacity()
    {
        return capacity;
    }

    public void UpdateLookText()
    {
        lookText = name + "\n" + Mathf.RoundToInt(health).ToString() + " / " + Mathf.RoundToInt(capacity).ToString();
    }
}

// How far a food has spoiled, 0 fresh to 1 rotten, going on with game time.
public class FoodState : MonoBehaviour
{
    public float spoiled;
    public float spoilDays = 10f;  // game days from fresh to rotten

    private void Update()
    {
        if (Sun.sun == null || Sun.SunPaused())
        {
            return;
        }
        spoiled = Mathf.Min(1f, spoiled + Time.deltaTime * Sun.sun.timescale / (24f * Mathf.Max(0.01f, spoilDays)));
    }
}

// What a bowl of cooked food holds: food and protein per unit, and its own spoiling.
public class BowlItem : MonoBehaviour
{
    public float foodPerUnit;
    public float protPerUnit;
    public float spoil;
    public float spoilDays = 3f;

    private void Update()
    {
        if (Sun.sun == null || Sun.SunPaused())
        {
            return;
        }
        spoil = Mathf.Min(1f, spoil + Time.deltaTime * Sun.sun.timescale / (24f * Mathf.Max(0.01f, spoilDays)));
    }
}

// Trade goods: -1 unless promised to a delivery mission.
public class Good : MonoBehaviour
{
    public int missionIndex = -1;

    public int GetMissionIndex()
    {
        return missionIndex;
    }
}
