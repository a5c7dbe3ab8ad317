using FMODUnity;
using UnityEngine;

public class FMODEvents : MonoBehaviour
{
    [Header("Item SFX")]
    public EventReference itemPickUp;

    public static FMODEvents Instance { get; private set; }

    private void Awake()
    {
        Instance = this;
    }
}
