/*
 * Lets the player type a four-digit code on an on-screen numpad while the input map is switched to
 * UI. Each digit is appended and shown. When the fourth digit arrives, the code is compared with
 * correctCombination: a match sets a Yarn variable, closes the screen and raises onSuccess, and a
 * mismatch only blocks the buttons for a second.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using Yarn.Unity;
using Zenject;

public class NumpadUnlockscreen : MonoBehaviour
{
    /// <summary>
    /// Only a four-character value can ever match, because the check runs at exactly four digits.
    /// </summary>
    public string correctCombination;
    [SerializeField] private SuperTextMesh _numberText;
    [SerializeField] private UIButtonsMatrix _buttonsMatrix;
    [SerializeField] private string yarnKeyOnUnlock;
    private string _numberString = "";

    [Header("SFX")]
    [SerializeField] private AudioClip _successSFX;
    [SerializeField] private AudioClip _wrongCodeSFX;

    public UnityEvent onSuccess;

    [Inject] private PlayerCommands _playerCommands;
    [Inject] private DialogueRunner _dialogueRunner;
    [Inject] private AudioManager _audioManager;

    void OnEnable()
    {
        _playerCommands.SetPlayerInputMap("UI");
    }

    public void InsertNumber(int number)
    {
        // Digits past the fourth are ignored, so "12345" stays "1234".
        if(_numberString.Length < 4)
            _numberString += number.ToString();
        else
            {
                return;
            }
        _numberText.text = _numberString;
        if(_numberString.Length == 4)
        {
            // Example: typing 1, 2, 3, 4 with a combination of "1234" starts the success sequence.
            if (_numberString == correctCombination)
            {
                StartCoroutine(SuccessSequence());
            }
            else
            {
                StartCoroutine(FailSequence());
            }
        }
    }

    public void RemoveLastDigit()
    {
        if(_numberString.Length > 0)
        {
            _numberString = _numberString.Remove(_numberString.Length - 1);
        }
        // On an empty entry nothing is removed, and the display is simply refreshed.
        _numberText.text = _numberString;
    }

    public void ExitScreen()
    {
        // Restores the Player input map that OnEnable swapped out.
        _playerCommands.SetPlayerInputMap("Player");
        gameObject.SetActive(false);
    }

    IEnumerator SuccessSequence()
    {
        _buttonsMatrix.enabled = false;
        // The Yarn variable named by yarnKeyOnUnlock is set to true before the delay, so dialogue
        // can see the unlock at once.
        _dialogueRunner.variableStorage.SetValue(yarnKeyOnUnlock, true);
        _audioManager.PlaySoundOneShot(_successSFX);
        yield return new WaitForSeconds(1f);
        ExitScreen();
        // onSuccess fires only after the screen has closed.
        onSuccess.Invoke();
    }

    IEnumerator FailSequence()
    {
        _buttonsMatrix.enabled = false;
        _audioManager.PlaySoundOneShot(_wrongCodeSFX);
        yield return new WaitForSeconds(1f);
        // The wrong code is left in place, so new digits are ignored until RemoveLastDigit
        // shortens it.
        _buttonsMatrix.enabled = true;
    }
}
