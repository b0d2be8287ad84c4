// Stands in for the ProfanityFilter package: a small filter over a built-in list of common English profanities.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace ProfanityFilter
{
    public class ProfanityFilter
    {
        // Words of four letters or more are also found inside longer words ("fuckwit"); shorter
        // ones only as whole words, so that "class" or "title" pass.
        private const int _minimumLengthInsideWords = 4;

        private static readonly string[] _profanities =
        {
            "arse", "arsehole", "ass", "asshole", "bastard", "bellend", "bitch", "bollocks",
            "boner", "boob", "booty", "bugger", "bullshit", "butthole", "cock", "crap", "cum",
            "cunt", "damn", "dick", "dildo", "douche", "fag", "fuck", "goddamn", "horny",
            "jizz", "motherfucker", "penis", "piss", "porn", "prick", "pussy", "shit", "slut",
            "tit", "tits", "twat", "vagina", "wank", "wanker", "whore",
        };

        /// <summary>Words that are never reported, nor are profanities found inside them.</summary>
        public HashSet<string> AllowList { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Every listed profanity found in the text, once each, in list order: as a whole word, or
        /// inside a longer word that is not on the allow list.
        /// </summary>
        public List<string> DetectAllProfanities(string sentence)
        {
            var found = new List<string>();
            if (string.IsNullOrEmpty(sentence))
            {
                return found;
            }

            string[] words = Regex.Split(sentence.ToLowerInvariant(), "[^a-z]+");
            foreach (string profanity in _profanities)
            {
                if (AllowList.Contains(profanity))
                {
                    continue;
                }

                foreach (string word in words)
                {
                    bool isMatch = word == profanity
                        || (profanity.Length >= _minimumLengthInsideWords && word.Contains(profanity) && !AllowList.Contains(word));
                    if (isMatch)
                    {
                        found.Add(profanity);
                        break;
                    }
                }
            }
            return found;
        }
    }
}
