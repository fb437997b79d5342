// Stand-in for the game's CargoTransportDude: the clerk of a cart carrier, naming which carrier (by port index) he serves.
using UnityEngine;

public class CargoTransportDude : MonoBehaviour
{
    public int carrierIndex;
}
