// Stand-in for the game's Mast: a mast of a boat and the sails rigged on it; on its start it takes its slot in its boat's
// masts.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Mast : MonoBehaviour
{
    public float mastHeight;
    public bool onlyStaysails;
    public List<GameObject> sails = new List<GameObject>();
    public GameObject startSailPrefab;
    public GameObject[] startSailPrefabs = new GameObject[0];
    public float[] startSailsHeightOffsets = new float[0];
    public int orderIndex;

    private void Start()
    {
        BoatRefs refs = GetComponentInParent<BoatRefs>();
        if (refs && refs.masts != null && orderIndex < refs.masts.Length) refs.masts[orderIndex] = this;
    }

    /// <summary>Waits a physics step, then keeps the sail's swing within its angles.</summary>
    private IEnumerator CheckInitialAngles(GameObject sail)
    {
        yield return new WaitForFixedUpdate();
        Sail s = sail ? sail.GetComponent<Sail>() : null;
        if (!s) yield break;
        Vector3 angles = sail.transform.localEulerAngles;
        float y = Mathf.DeltaAngle(0f, angles.y);
        angles.y = Mathf.Clamp(y, s.minAngle, s.maxAngle);
        sail.transform.localEulerAngles = angles;
    }
}
