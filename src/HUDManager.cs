/*
 * Makes the one HUD object reachable through instance and parents screens under it, which is where
 * PrintHud reads their texts.
 */
using UnityEngine;

public class HUDManager : MonoBehaviour
{
    public static HUDManager instance { get; private set; }

    void Awake()
    {
        instance = this;
    }

    public void AddHUDScreen(Component screen)
    {
        screen.transform.SetParent(transform);
    }
}
