using UnityEngine;

/// <summary>
/// Runs a boss AI: the MonoState on this object, which runs its sequence of child states.
/// </summary>
public class MonoStateRunner : MonoBehaviour
{
    public void Run()
    {
        GetComponent<MonoState>().StartCommand();
    }

    public void Stop()
    {
        GetComponent<MonoState>().StopCommand();
    }
}
