// Stand-in for the game's ShipItem: an item aboard or ashore that the player can carry, sell, nail down or stow.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ShipItem : PickupableItem
{
    public float amount;
    public float health = 1f;
    public int value;
    public float mass;
    public bool sold;
    public bool nailed;
    public bool wallAttachment;
    public int daysInStorage;
    public float heldRotationOffset;
    public GoPointer held;
    public ItemRigidbody itemRigidbodyC;
    public PickupableItemCollisionChecker colChecker;
    public Transform currentActualBoat;
    public Transform currentWalkCol;

    private Collider currentBoatCollider;
    private bool inRangeOfWall;
    private Vector3 attachPos;
    private Quaternion attachRot = Quaternion.identity;
    private ShopArea shopArea;
    private CargoCarrier currentCarrier;
    private int currentInventorySlot = -1;

    public ItemRigidbody GetItemRigidbody() { return itemRigidbodyC; }

    public int GetCurrentInventorySlot() { return currentInventorySlot; }

    public void SetInventorySlot(int slot) { currentInventorySlot = slot; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void OnPickup()
    {
        if (currentCarrier) WithdrawFromCarrier();
        nailed = false;
    }

    public virtual void OnDrop()
    {
        if (inRangeOfWall && wallAttachment)
        {
            transform.position = attachPos;
            transform.rotation = attachRot;
        }
        inRangeOfWall = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void ExtraFixedUpdate()
    {
        if (!held) inRangeOfWall = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void UpdateLookText()
    {
        lookText = sold ? name : name + "\n" + value;
    }

    /// <summary>The shop sells this item to the player: it is the player's now, and saved with the game.</summary>
    public void Sell()
    {
        sold = true;
        shopArea = null;
        SaveablePrefab prefab = GetComponent<SaveablePrefab>();
        if (prefab) prefab.RegisterToSave();
    }

    public void InsertIntoCargoCarrier(CargoCarrier carrier)
    {
        currentCarrier = carrier;
        currentInventorySlot = 100 + carrier.portIndex;
        daysInStorage = 0;
    }

    public void WithdrawFromCarrier()
    {
        if (currentCarrier) { currentCarrier.cargo.Remove(this); currentInventorySlot = -1; }
        currentCarrier = null;
    }

    /// <summary>Called once the item is loaded into play; each kind of item sets itself up.</summary>
    public virtual void OnLoad()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DestroyItem()
    {
        if (currentCarrier) WithdrawFromCarrier();
        if (itemRigidbodyC && itemRigidbodyC.gameObject != gameObject) Destroy(itemRigidbodyC.gameObject);
        Destroy(gameObject);
    }

    /// <summary>As the engine tells of the triggers it comes into and leaves: in a boat's embark trigger the item enters her,
    /// out of the one it entered it leaves her.</summary>
    private void FixedUpdate()
    {
        Collider trigger = BoatEmbarkCollider.Around(transform.position);
        if (trigger && trigger != currentBoatCollider) EnterBoat(trigger);
        else if (!trigger && currentBoatCollider && currentBoatCollider.GetComponent<BoatEmbarkCollider>()) ExitBoat();
    }

    private void EnterBoat(Collider boatCollider)
    {
        currentBoatCollider = boatCollider;
        BoatEmbarkCollider embark = boatCollider.GetComponent<BoatEmbarkCollider>();
        currentWalkCol = embark ? embark.walkCollider : boatCollider.transform;
        currentActualBoat = boatCollider.attachedRigidbody ? boatCollider.attachedRigidbody.transform : boatCollider.transform;
        if (itemRigidbodyC) itemRigidbodyC.ForceRigidbodyToWalkCol();
    }

    private void ExitBoat()
    {
        currentBoatCollider = null;
        currentWalkCol = null;
        currentActualBoat = null;
        if (itemRigidbodyC) itemRigidbodyC.ForceRigidbodyToWalkCol();
    }

    private void SetUpTargeter(Vector3 position, Quaternion rotation, Mesh mesh)
    {
        GoPointerTargeter targeter = held ? held.GetTargeter() : null;
        if (targeter) targeter.DisplayTargeter(position, rotation, mesh);
    }
}
