// Stand-in for the game's Recovery: the rescue that carries a stranded player to the nearest recovery port for a fee.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Recovery : MonoBehaviour
{
    private static List<RecoveryPort> ports = new List<RecoveryPort>();
    [SerializeField] private float feePerMile = 0.1f;

    public static void RegisterPort(RecoveryPort port)
    {
        if (!ports.Contains(port)) ports.Add(port);
    }

    public void RecoverPlayer()
    {
        StartCoroutine(DoRecoverPlayer());
    }

    /// <summary>Takes the player to the nearest recovery port and charges a fee by the distance.</summary>
    private IEnumerator DoRecoverPlayer()
    {
        GameState.recovering = true;
        yield return null;
        Transform player = Refs.charController ? Refs.charController.transform : null;
        RecoveryPort nearest = null;
        float best = float.MaxValue;
        foreach (RecoveryPort port in ports)
        {
            if (!port || !player) continue;
            float d = Vector3.Distance(port.transform.position, player.position);
            if (d < best) { best = d; nearest = port; }
        }
        if (nearest)
        {
            int fee = Mathf.RoundToInt(best * feePerMile);
            int region = (int)nearest.region;
            PlayerGold.currency[region] -= fee;
            player.position = nearest.transform.position;
        }
        yield return null;
        GameState.recovering = false;
    }
}
