// Stand-in for the game's ShipyardOrderText: the order text shown in the shipyard menu, one line per ordered item and a total.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ShipyardOrderText : MonoBehaviour
{
    public List<string> lines = new List<string>();
    private string totalLine = "";
    [SerializeField] private TextMesh text;

    public void SetTotalLine(string line)
    {
        totalLine = line;
    }

    public void DisplayCurrentText()
    {
        if (text) text.text = string.Join("\n", lines) + "\n\n" + totalLine;
    }
}
