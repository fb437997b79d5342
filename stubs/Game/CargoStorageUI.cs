// Stand-in for the game's CargoStorageUI: the storage menu of a cart carrier, open for one carrier and the clerk who serves it.
using UnityEngine;

public class CargoStorageUI : MonoBehaviour
{
    public static CargoStorageUI instance;
    private CargoCarrier currentCarrier;
    private Transform currentDude;

    private void Awake()
    {
        instance = this;
    }

    public void OpenUI(CargoCarrier carrier, Transform dude)
    {
        currentCarrier = carrier;
        currentDude = dude;
    }

    public void CloseUI()
    {
        currentCarrier = null;
        currentDude = null;
    }
}
