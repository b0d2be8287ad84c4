/*
 * Keeps an on/off flag, and Toggle flips it through ToggleOn or ToggleOff. The shared onTrigger
 * event fires after onTriggerOn when switching on, but before onTriggerOff when switching off.
 */
using UnityEngine;
using UnityEngine.Events;

public class Toggler : MonoBehaviour
{
    public UnityEvent onTrigger;
    public UnityEvent onTriggerOn;
    public UnityEvent onTriggerOff;

    public bool isOn { get; private set; }
    
    public void Toggle()
    {
        if (isOn)
        {
            ToggleOff();
        }
        else
        {
            ToggleOn();
        }
    }

    public void ToggleOn()
    {
        isOn = true;
        onTriggerOn.Invoke();
        onTrigger.Invoke();
    }
    
    public void ToggleOff()
    {
        isOn = false;
        onTrigger.Invoke();
        onTriggerOff.Invoke();
    }
}
