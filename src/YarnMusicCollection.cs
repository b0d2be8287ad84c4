/*
 * Registers a `ChangeMusic` Yarn command on the parent stage once that stage is initialized. The
 * command looks up one of this object's child `ChangeBackgroundMusic` components by its trimmed,
 * lower-cased yarn name, for example " Town " as "town", and logs an error if the name is unknown.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Yarn.Unity;
using Zenject;

public class YarnMusicCollection : MonoBehaviour
{
  private Dictionary<string, ChangeBackgroundMusic> _musics = new Dictionary<string, ChangeBackgroundMusic>();

  [Inject] private AudioManager _audioManager;

  private IEnumerator Start()
  {
    Stage stage = GetComponentInParent<Stage>();
    ChangeBackgroundMusic[] changeBackgroundMusicComponents = GetComponentsInChildren<ChangeBackgroundMusic>();

    // The command is added only once the stage reports it is initialized; children are collected
    // first.
    while (!stage.isInitialized)
      yield return null;

    stage.AddYarnCommand("ChangeMusic", ChangeMusic);

    foreach (ChangeBackgroundMusic backgroundMusic in changeBackgroundMusicComponents)
    {
      if (!string.IsNullOrEmpty(backgroundMusic.yarnName))
      {
        // `Dictionary.Add` throws if two components normalize to the same name.
        _musics.Add(backgroundMusic.yarnName.Trim().ToLower(), backgroundMusic);
      }
    }
  }

  private void ChangeMusic(string[] parameters)
  {
    // Normalizes the same way as registration, so matching ignores case and surrounding spaces.
    string yarnName = parameters[0].Trim().ToLower();

    if (_musics.ContainsKey(yarnName))
    {
      _musics[yarnName].ChangeMusic();
    }
    else
    {
      Debug.LogError("No registered music named " + yarnName);
    }
  }
}
