// Stand-in for the game's SailConnections: the parts a sail is rigged to: sheets, reef line and attachments.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class SailConnections : MonoBehaviour
{
    public ShipyardSailColChecker colChecker;
    public RopeControllerSailReef reefController;
    public RopeControllerSailAngle angleControllerMid;
    public RopeControllerSailAngle angleControllerLeft;
    public RopeControllerSailAngle angleControllerRight;
    public Transform midRopeAttachment;
    public Transform mastReefAttachment;
    public Transform mastReefAttExtension;
}
