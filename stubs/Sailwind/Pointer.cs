// Stand-in for Sailwind's pointer and its buttons: GoPointer (the player's hand), GoPointerButton and the game's own buttons.
using UnityEngine;

// The player's hand: what it holds, and the buttons it clicks.
public class GoPointer : MonoBehaviour
{
    public PickupableItem heldItem;

    public PickupableItem GetHeldItem()
    {
        return heldItem != null ? heldItem : null;
    }

    public void PickUpItem(PickupableItem item)
    {
        heldItem = item;
        item.held = this;
    }

    public void DropItem()
    {
        if (heldItem != null)
        {
            heldItem.held = null;
        }
        heldItem = null;
    }

    // A click: with something in hand the button is offered the item first; it is activated unless it took it.
    public void Click(GoPointerButton button)
    {
        PickupableItem item = GetHeldItem();
        if (item != null && button.OnItemClick(item))
        {
            return;
        }
        button.OnActivate(this);
    }
}

// Anything the pointer can click: it shows its look text and its description.
public class GoPointerButton : MonoBehaviour
{
    public string lookText = "";
    public string description = "";

    public virtual void OnActivate(GoPointer activatingPointer)
    {
    }

    // Clicked with an item in hand: true when the button took it.
    public virtual bool OnItemClick(PickupableItem heldItem)
    {
        return false;
    }

    public virtual void ExtraLateUpdate()
    {
    }

    protected void LateUpdate()
    {
        ExtraLateUpdate();
    }
}

// A hatch in a deck: opens and shuts.
public class GPButtonTrapdoor : GoPointerButton
{
    public bool open;

    public override void OnActivate(GoPointer activatingPointer)
    {
        open = !open;
        lookText = open ? "close hatch" : "open hatch";
    }
}

// A bed: the player sleeps in it, and gets up again.
public class GPButtonBed : GoPointerButton
{
    public override void OnActivate(GoPointer activatingPointer)
    {
        GameState.sleeping = !GameState.sleeping;
        lookText = GameState.sleeping ? "get up" : "sleep";
    }
}

// A mooring post on a dock: the boat is tied to it or let go.
public class GPButtonDockMooring : GoPointerButton
{
    public bool moored;

    public override void OnActivate(GoPointer activatingPointer)
    {
        moored = !moored;
        lookText = moored ? "cast off" : "moor";
    }
}
