/*
 * Rewrites a SuperTextMesh's text just before it is parsed, so Arabic text shapes correctly and
 * reads right-to-left. FixText is hooked to the mesh's OnPreParse event while the component is
 * enabled. It first wraps tags, braces, number punctuation and spaces in marker strings. Next it
 * optionally reverses the word order of each line and passes the text through ArabicFixer.Fix.
 * Last it removes the markers, so the protected pieces come back in their intended form. The
 * static disableAll switch turns this off for every instance at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using ArabicSupport;

[ExecuteInEditMode]
[RequireComponent(typeof(SuperTextMesh))]
public class STMArabicSupport : MonoBehaviour
{
    /// <summary>
    /// Filled in by Reset when the component is added or reset in the editor; OnEnable subscribes
    /// through it, so it has to be assigned first.
    /// </summary>
    public SuperTextMesh superTextMesh;
    [Tooltip("Sending other-language strings through the fixer can cause issues, so this is here so things can be quickly disabled in localized games.")]
    public bool isEnabled = true;
    [Tooltip("Makes sure that tags are formatted properly for RTL.")]
    public bool fixTags = true;
    [Tooltip("Flips curly braces. Temporary until added by Arabic Support script")]
    public bool flipCurlyBraces = true;
    [Tooltip("Flips specified punctuation on numbers.")]
    public char[] reversePunctuationOnNumbers = new char[] { '.', ',', '!', '?' };
    [Tooltip("Helps prevent order of words being out of place by extending spaces between letters before adjusting")]
    public bool extendSpaces = true;
    [Tooltip("Assumes that text is typed up in an RTL format")]
    public bool rtl = true;
    public bool showTashkeel = false;
    public bool combineTashkeel = false;
    public bool useHinduNumbers = false;
    /// <summary>
    /// Static, so it is shared by every instance; setting it skips FixText everywhere, whatever
    /// each instance's isEnabled is.
    /// </summary>
    public static bool disableAll = false;

    void Reset()
    {
        superTextMesh = GetComponent<SuperTextMesh>();
    }

    void OnEnable()
    {
        // The handler is removed again in OnDisable, so toggling the component never leaves two
        // subscriptions running.
        superTextMesh.OnPreParse += FixText;
    }

    void OnDisable()
    {
        superTextMesh.OnPreParse -= FixText;
    }

    private void FixText(STMTextContainer container)
    {

        if (isEnabled && !disableAll)
        {
            if (fixTags)
            {
                // Each bracket is padded with a space and a marker, so a tag becomes its own
                // space-separated word. For example "<b>" becomes " |||<b>||| ", and the RTL word
                // reversal moves it as a whole.
                container.text = container.text.Replace("<", " |||<");
                container.text = container.text.Replace(">", ">||| ");
            }
            if (flipCurlyBraces)
            {  // Work around Arabic Support's reversal of curly brackets
                // Swaps the two braces in three steps, using a marker as a temporary holder. For
                // example "{a}" becomes "|||{|||a}", then "|||{|||a{", then "}a{".
                container.text = container.text.Replace("{", "|||{|||");
                container.text = container.text.Replace("}", "{");
                container.text = container.text.Replace("|||{|||", "}");
            }
            //Put special markers around punctuation that follows numbers
            for (int i = 0; i < reversePunctuationOnNumbers.Length; i++)
            {
                for (int n = 0; n < 10; n++)
                {
                    // Inserts the marker between a digit and the punctuation after it. For example
                    // "3." becomes "3ששש.", so the punctuation no longer touches the number while
                    // the text is fixed.
                    container.text = container.text.Replace("" + n + reversePunctuationOnNumbers[i], "" + n + "ששש" + reversePunctuationOnNumbers[i]);
                }
            }
            //add space just for width detection
            if (extendSpaces)
            {
                container.text = container.text.Replace(" ", "  |  ");
            }
            if (rtl)
            {
                List<string> lines = container.text.Split('\n').ToList();
                for (int i = 0; i < lines.Count; i++)
                {
                    // Split on spaces, reverse, rejoin, one line at a time. For example "a  |  b"
                    // splits into [a,"",|,"",b] and rejoins as "b  |  a", so every separator
                    // survives the reversal.
                    lines[i] = string.Join(" ", lines[i].Split(' ').Reverse().ToArray());
                }
                container.text = string.Join("\n", lines.ToArray());
            }
            string s = ArabicFixer.Fix(container.text, showTashkeel, combineTashkeel, useHinduNumbers);
            //return space
            if (extendSpaces)
            {
                s = s.Replace("  |  ", " ");
            }
            //Reverse the punctuation surrounded by the special markers, so it no longer affects surrounding text
            for (int i = 0; i < reversePunctuationOnNumbers.Length; i++)
            {
                s = s.Replace(reversePunctuationOnNumbers[i] + "ששש", "" + reversePunctuationOnNumbers[i]);
            }
            if (fixTags)
            {
                s = s.Replace(".ששש", ".");
                // The first two replacements turn a tag bracket that was padded in the mirrored
                // direction back into the opposite bracket. For example "<||| " becomes ">" and "
                // |||>" becomes "<". The last two drop the marker from brackets left as they were.
                s = s.Replace("<||| ", ">").Replace(" |||>", "<").Replace("<|||", "<").Replace("|||>", ">");
            }



            container.text = s;
        }
    }
}
