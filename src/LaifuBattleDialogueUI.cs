/*
 * A dialogue view for a word-filling battle. Lines that contain ___ blanks are split into chunks
 * around the blanks and shown with highlighted placeholders, and any words after a | are passed to
 * the battle as candidates. Options are not shown as text: each option's text is read as
 * +-separated word indices and handed to the battle, and an option starting with index 0 is
 * recorded as the wrong one. As the battle collects word indices, ShowCurrentLine and
 * AddWordToSentence rebuild the sentence with those words in the blanks. They reuse the chunk and
 * word lists stored by DoRunLine, so a blank line must run first.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using DG.Tweening;
using UnityEngine;
using Yarn;
using Yarn.Unity;
using Zenject;

public class LaifuBattleDialogueUI : DialogueUI
{
    [SerializeField] private LaifuBossBattle _laifuBossBattle;
    private List<string> _sentenceChunks;
    private List<string> _words;
    
    
    /// <summary>
    /// Copies the character data from the regular dialogue view, routes the text audio to the
    /// dialogue player with a single-slot clip array, and turns off waiting for input.
    /// </summary>
    public void Initialize(DialogueUI regularDialogueUI)
    {
        dialogueCharacters = regularDialogueUI.dialogueCharacters;
        mainText.audioSource = _audioManager.dialoguePlayer;
        mainText.audioClips = new AudioClip[1];
        shouldWaitForInput = false;
    }

    protected override IEnumerator DoRunLine(string text, Action onComplete)
    {
        string filledLine = "";
        if (text.Contains("___"))
        {
            // For "A ___ b ___ c | x | y", the chunks are ["A", "b", "c"], so two words must be
            // filled.
            _sentenceChunks = GetSentenceChunks(text);
            if (_sentenceChunks != null)
            {
                _laifuBossBattle.wordsToFillCount = _sentenceChunks.Count - 1;
                for (int i = 0; i < _sentenceChunks.Count - 1; i++)
                {
                    // Every chunk but the last is followed by a highlighted placeholder; the last
                    // chunk closes the line.
                    filledLine += $"{_sentenceChunks[i]} <c=#FF00A5>[___]</c> ";
                }
                filledLine += _sentenceChunks[^1];
            }
            else
            {
                filledLine = text;
            }
            
            if (text.Contains("|"))
            {
                // Candidate words come only from the text after the first |; in the example they
                // are ["x", "y"].
                _words = GetWords(text.Substring(text.IndexOf("|") + 1));
                _laifuBossBattle.InjectWords(_words);
            }
        }
        else
        {
            filledLine = text;
        }
        
        ProcessText(filledLine);
        yield return WaitForInput();
        yield return null;
        onComplete.Invoke();
        yield break;
    }

    public void ShowCurrentLine(List<int> collectedWords)
    {
        string line = "";
        int wordsToFill = collectedWords.Count;
        for (int i = 0; i < _sentenceChunks.Count - 1; i++)
        {
            // collectedWords holds 1-based indices, so index 2 picks _words[1]; the first
            // wordsToFill blanks are filled in order and the rest stay as placeholders.
            string word = $"<c=#FF00A5>{(i < wordsToFill ? _words[collectedWords[i] - 1] : "[___]")}</c>";
            // Strips any <s=...> and </s> tags from the word text.
            word = Regex.Replace(word, "<s=.*?>", "");
            word = word.Replace("</s>", "");
            line += $"{_sentenceChunks[i]} {word} ";
        }
        line += _sentenceChunks[^1];
        mainText.text = line;
    }

    protected override IEnumerator DoRunOptions(OptionSet optionsCollection, ILineLocalisationProvider localisationProvider, Action<int> selectOption)
    {
        _laifuBossBattle.optionsSelectedCallback = selectOption;
        _laifuBossBattle.wrongOptionIndex = -1;
        _laifuBossBattle.ClearOptions();
        for (int i = 0; i < optionsCollection.Options.Length; i++)
        {
            // Removes empty bold tags and tildes, so "1 + 3" becomes the word indices [1, 3];
            // int.Parse throws on any part that isn't a number.
            string line = localisationProvider.GetLocalisedTextForLine(optionsCollection.Options[i].Line).Replace("<b></b>", "").Trim().Replace("~", "");
            string[] parseIndices = line.Split('+');
            LaifuBossBattle.OptionData newOptionData = new LaifuBossBattle.OptionData();
            foreach (var index in parseIndices)
            {
                newOptionData.wordIndices.Add(int.Parse(index.Trim()));
            }

            // A first index of 0 marks the wrong option; its position i is stored instead of
            // adding it.
            if (newOptionData.wordIndices[0] != 0)
            {
                _laifuBossBattle.AddOption(newOptionData);
            }
            else
            {
                _laifuBossBattle.wrongOptionIndex = i;
            }
        }
        yield break;
    }

    public void AddWordToSentence(List<int> collectedWords, Action onAnimationComplete)
    {
        // The read delay is zeroed while the animation runs and restored when the tween completes.
        float regularReadDelay = mainText.readDelay;
        mainText.readDelay = 0;
        int wordsToFill = collectedWords.Count;
        // Tweens a value from 3 to 1 over 0.25 seconds; on each update the whole line is rebuilt
        // with that value in an <s=> tag around the newest filled word, the one at position
        // wordsToFill.
        DOTween.To(() => 3f,
            value =>
            {
                string line = "";
                for (int i = 0; i < _sentenceChunks.Count - 1; i++)
                {
                    string word = $"<c=#FF00A5>{(i < wordsToFill ? _words[collectedWords[i] - 1] : "[___]")}</c>";
                    word = Regex.Replace(word, "<s=.*?>", "");
                    word = word.Replace("</s>", "");
                    if (i + 1 == wordsToFill)
                    {
                        word = $"<s={value}>" + word + "</s>";
                    }

                    line += $"{_sentenceChunks[i]} {word} ";
                }

                line += _sentenceChunks[^1];
                
                // The rebuilt line is tokenized, and only the tokenized text is shown.
                DialogueUI.TokenizedText tokenized = TokenizeText(line);
                mainText.text = tokenized.text;
            }, 1f, 0.25f)
        .SetLink(gameObject)
        .OnComplete(() =>
        {
            mainText.readDelay = regularReadDelay;
            onAnimationComplete?.Invoke();
        });
    }
    
    private List<string> GetSentenceChunks(string line)
    {
        List<string> dividedText = GetDividedWords("___", line);

        string lastChunk = dividedText[^1];
        if (lastChunk.Contains("|"))
        {
            // Cuts the last chunk at its first |, so the candidate word list is not shown as
            // sentence text.
            dividedText[^1] = lastChunk.Substring(0, lastChunk.IndexOf('|')).Trim();
        }
        return dividedText;
    }  
    
    private List<string> GetWords(string line)
    {
        return GetDividedWords("|", line);
    }

    /// <summary>
    /// Splits on every occurrence of the divider and trims each piece, so there is always one more
    /// segment than there are dividers; "a|b|" gives ["a", "b", ""].
    /// </summary>
    private List<string> GetDividedWords(string divider, string text)
    {
        var segments = new List<string>();
        int position = 0;
        int found;
        do
        {
            found = text.IndexOf(divider, position);
            if (found != -1)
            {
                segments.Add(text.Substring(position, found - position).Trim());
                position = found + divider.Length;
            }
        } while (found != -1);
        segments.Add(text.Substring(position).Trim());

        return segments;
    }
}
