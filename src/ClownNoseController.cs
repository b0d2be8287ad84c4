/*
 * On Start, shows or hides this object's SpriteRenderer and UI Image, whichever exist, according
 * to the story mode's clownNoseEnabled setting.
 */
using UnityEngine;
using Zenject;

public class ClownNoseController : MonoBehaviour
{
    public bool toggleSpriteRenderer = true;

    [Inject] 
    private StoryModeManager _storyModeManager;

    void Start()
    {
        if(GetComponent<SpriteRenderer>())
        {
            GetComponent<SpriteRenderer>().enabled = _storyModeManager.clownNoseEnabled;
        }
        
        if(GetComponent<UnityEngine.UI.Image>())
        {
            GetComponent<UnityEngine.UI.Image>().enabled = _storyModeManager.clownNoseEnabled;
        }
    }
}
