/*
 * Raises onAwake at the lifecycle point chosen by activationEvent. That can be Awake, Start, each
 * OnEnable, once the injected messenger is set, or when the stage starts.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.Events;
using Zenject;

public class AwakeActivator : MonoBehaviour
{
    public bool activateOnStartInstead;


    public enum ActivationEvent
    {
        onAwake,
        onStart,
        onInject,
        onEnable,
        stageStart
    }

    public Stage stage;
    public ActivationEvent activationEvent;

    public UnityEvent onAwake;

    [Inject] EventMessenger _eventMessenger;

    private void Awake()
    {
        switch(activationEvent)
        {
            case ActivationEvent.onAwake:
                onAwake?.Invoke();
                break;
            case ActivationEvent.onInject:
                StartCoroutine(InvokeAfterInjects());
                break;
            case ActivationEvent.stageStart:
                // If the stage is already initialized, the event fires at once. Otherwise a
                // listener is added to onStageStartedAfterIndex and is never removed, so it fires
                // on each invocation of that event.
                if(stage.isInitialized)
                {
                    onAwake.Invoke();
                }
                else
                {
                    stage.onStageStartedAfterIndex.AddListener(() =>
                    {
                        onAwake.Invoke();
                    });
                }
                break;
        }
    }

    private void Start()
    {
        if(activationEvent == ActivationEvent.onStart)
        {
            onAwake?.Invoke();
        }
    }

    private void OnEnable()
    {
        if (activationEvent == ActivationEvent.onEnable)
        {
            onAwake?.Invoke();
        }
    }

    IEnumerator InvokeAfterInjects()
    {
        // Checks once per frame until Zenject has filled the messenger field, so onAwake runs only
        // after this component's injection.
        while(_eventMessenger == null)
        {
            yield return null;
        }

        onAwake?.Invoke();
    }

}
