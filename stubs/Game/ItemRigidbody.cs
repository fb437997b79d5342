// Stand-in for the game's ItemRigidbody: the physics body of an item, its separate copy in the world or, aboard, under the boat's walk
// collider; it carries the item each physics step unless it is attached (a stowed item rides with it in its slot), and is carried by
// it while the item is held.
using System.Runtime.CompilerServices;
using UnityEngine;

public class ItemRigidbody : MonoBehaviour
{
    public bool attached;
    public bool inStove;
    private ShipItem item;
    private Rigidbody body;
    private BoxCollider boxCol;
    private Transform currentInventorySlot;
    private Transform currentBox;
    private Transform walkCol;
    private bool onBoat;

    public ShipItem GetShipItem()
    {
        if (!item) item = GetComponentInParent<ShipItem>();
        return item;
    }

    public Rigidbody GetBody()
    {
        if (!body) body = GetComponent<Rigidbody>();
        return body;
    }

    public Transform GetCurrentInventorySlot() { return currentInventorySlot; }

    public Transform GetCurrentBox() { return currentBox; }

    public void EnterInventorySlot(Transform slot)
    {
        currentInventorySlot = slot;
        transform.SetParent(slot);
        transform.localPosition = Vector3.zero;
        if (GetBody()) body.isKinematic = true;
    }

    public void ExitInventorySlot()
    {
        currentInventorySlot = null;
        transform.SetParent(null);
        if (GetBody()) body.isKinematic = false;
    }

    /// <summary>The body, made with its item, takes its own place.</summary>
    private void Start() { ForceRigidbodyToWalkCol(); }

    /// <summary>Moves the body under the walkable collider of the boat the item is on, to the item's place; off a boat, into the
    /// world where it is. A body in a slot stays there.</summary>
    public void ForceRigidbodyToWalkCol()
    {
        ShipItem ship = GetShipItem();
        walkCol = ship ? ship.currentWalkCol : null;
        onBoat = walkCol;
        if (currentInventorySlot) return;
        transform.SetParent(walkCol, true);
        if (walkCol) transform.SetPositionAndRotation(ship.transform.position, ship.transform.rotation);
    }

    /// <summary>The body weighs what its item weighs.</summary>
    public void UpdateMass()
    {
        ShipItem ship = GetShipItem();
        if (ship && GetBody()) body.mass = ship.mass;
    }

    /// <summary>An item burnt away in a stove is destroyed; the body of a held item is kept at it; any other item not attached
    /// follows its body, into its slot too.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FixedUpdate()
    {
        ShipItem ship = GetShipItem();
        if (!ship) return;
        if (inStove && ship.health <= 0f)
        {
            ship.DestroyItem();
            return;
        }
        if (attached) return;
        if (ship.held) transform.SetPositionAndRotation(ship.transform.position, ship.transform.rotation);
        else ship.transform.SetPositionAndRotation(transform.position, transform.rotation);
    }
}
