/*
 * Holds every translation and the current language. Initialize indexes the enabled languages by
 * lower-case code and parses each Yarn program's localization CSVs into one key-to-text table per
 * language. It then selects en-us, and only after that does isInitialized turn true.
 * GetTranslation reads the current language's table with fallbacks. SetLanguage switches language,
 * sets hyphenation on the main texts and raises the early and then the late refresh events.
 * ParseKeys and RemoveKeys add or drop a program's keys at runtime.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using CsvHelper;
using CsvHelper.Configuration;
using UnityEngine;
using UnityEngine.Events;
using Yarn.Unity;
using Zenject;

public class LocalizationService : MonoBehaviour
{
    /* ======================================================================== */
    // Nested types

    [Serializable]
    public class Language
    {
        public string name;
        public string localizedName;
        public string languageCode;
        public bool isRTL;
        /// <summary>
        /// SetLanguage uses this to choose how the main texts wrap: true inserts hyphens, false
        /// breaks text instead.
        /// </summary>
        public bool hyphenation = true;
        /// <summary>
        /// Awake removes languages with isEnabled false before any lookup.
        /// </summary>
        public bool isEnabled = true;
    }

    public class LanguageTranslations
    {
        /// <summary>
        /// Maps a text key to its line; the key is the part of the CSV text field before the first
        /// colon.
        /// </summary>
        public Dictionary<string, string> translationsDictionary = new Dictionary<string, string>();
    }

    /* ======================================================================== */
    // Fields

    [SerializeField] YarnProgram[] localizationFiles;
    [SerializeField] SuperTextMesh[] _mainTexts;
    public bool defaultLanguageIsOSLanguage;

    // Properties

    public Language currentLanguage { get; private set; }
    public bool isInitialized { get; private set; }

    Dictionary<string, Language> _languagesDictionary = new Dictionary<string, Language>();
    /// <summary>
    /// Keyed by the lower-cased Yarn languageName, which must equal a lower-cased languageCode for
    /// the lookups in GetTranslation to find a table.
    /// </summary>
    Dictionary<string, LanguageTranslations> _translationsByLanguageCodeDictionary =
        new Dictionary<string, LanguageTranslations>();

    public HashSet<YarnProgram> loadedYarnPrograms { get; set; } = new HashSet<YarnProgram>();
    /// <summary>
    /// Order matters: languages[0] is the fallback table in GetTranslation, and index 0 is returned
    /// when GetLanguageIndexByCode finds no match.
    /// </summary>
    public List<Language> languages;

    // Events

    public UnityEvent<string> onLocalizationRefreshEarly;
    public UnityEvent<string> onLocalizationRefreshLate;

    // Injection

#pragma warning disable 0649

    [Inject] DialogueRunner _dialogueRunner;

#pragma warning restore 0649

    /* ======================================================================== */
    // Unity methods

    void Awake()
    {
        // Iterates backwards so a removal does not shift entries still to be checked.
        for (int i = languages.Count - 1; i >= 0; i--)
        {
            if (!languages[i].isEnabled)
            {
                languages.RemoveAt(i);
            }
        }
    }

    public void Initialize()
    {
        foreach (Language language in languages)
        {
            // Add throws on duplicate codes, including codes that differ only in case.
            _languagesDictionary.Add(language.languageCode.ToLower(), language);
        }

        foreach (YarnProgram script in localizationFiles)
        {
            ParseKeys(script);
        }

        var currentLanguageInCurrentSystem = CultureInfo.InstalledUICulture;

        // Requires an enabled en-us language; otherwise the dictionary lookup in SetLanguage
        // throws.
        SetLanguage("en-us"); // Do this always to have a fallback

        isInitialized = true;
    }

    /* ======================================================================== */
    // Languages

    public Language GetLanguageByCode(string languageCode)
    {
        // Throws KeyNotFoundException for an unknown code rather than returning null.
        return _languagesDictionary[languageCode.ToLower()];
    }

    public int GetLanguageIndexByCode(string languageCode)
    {
        languageCode = languageCode.ToLower();

        for (int i = 0; i < languages.Count; i++)
        {
            if (languages[i].languageCode.ToLower() == languageCode)
            {
                return i;
            }
        }

        Debug.LogError("Couldn't find language index");
        // A missing code logs an error and maps to the first language.
        return 0;
    }

    public string GetTranslation(string key, bool fallbackToEnglish = false)
    {
        // Throws if no table was parsed for the current language.
        var translationProvider = _translationsByLanguageCodeDictionary[currentLanguage.languageCode.ToLower()].translationsDictionary;

        if (translationProvider.ContainsKey(key))
        {
            // An empty or whitespace value falls back to the en-us text: with fr-fr current and
            // "greet" mapped to "", the en-us "greet" is returned. It throws if en-us lacks the
            // key.
            if (!String.IsNullOrWhiteSpace(translationProvider[key]))
                return translationProvider[key];
            else
                return _translationsByLanguageCodeDictionary["en-us"].translationsDictionary[key]; // fallback to English
        }

        // A key absent from the current language is looked up in the first listed language; if it
        // is missing there too, an exception is thrown.
        translationProvider = _translationsByLanguageCodeDictionary[languages[0].languageCode.ToLower()].translationsDictionary;
        if (translationProvider.ContainsKey(key))
        {
            return translationProvider[key];
        }

        throw new Exception("Missing translation for key: " + key);
    }

    public bool HasTranslation(string key)
    {
        return _translationsByLanguageCodeDictionary[currentLanguage.languageCode.ToLower()].translationsDictionary.ContainsKey(key);
    }

    public void SetLanguage(string languageCode)
    {
        // Unknown codes fall back to English; lookups lower-case the code, so "en-US" matches the
        // "en-us" key.
        if (!_languagesDictionary.ContainsKey(languageCode.ToLower()))
        {
            languageCode = "en-US";
        }

        currentLanguage = _languagesDictionary[languageCode.ToLower()];
        // The dialogue runner gets the code in the casing passed in, not lower-cased.
        _dialogueRunner.ChangeLanguage(languageCode);

        foreach (SuperTextMesh mainText in _mainTexts)
        {
            mainText.insertHyphens = currentLanguage.hyphenation;
            mainText.breakText = !currentLanguage.hyphenation;
        }

        // Early listeners run before late ones; LocalizeText listens to the late event.
        onLocalizationRefreshEarly.Invoke(currentLanguage.languageCode);
        onLocalizationRefreshLate.Invoke(currentLanguage.languageCode);
    }

    public void ParseKeys(YarnProgram yarnScript)
    {
        foreach (YarnTranslation translation in yarnScript.localizations)
        {
            var csvFile = translation.text;

            string languageCode = translation.languageName.ToLower();

            LanguageTranslations languageTranslations;
            if (!_translationsByLanguageCodeDictionary.ContainsKey(languageCode))
            {
                languageTranslations = new LanguageTranslations();

                _translationsByLanguageCodeDictionary.Add(languageCode, languageTranslations);
            }
            else
            {
                languageTranslations = _translationsByLanguageCodeDictionary[languageCode];
            }

            Configuration config = new Configuration(CultureInfo.InvariantCulture);
            using (var reader = new StringReader(csvFile.text))
            using (var csv = new CsvReader(reader, config))
            {
                // Read followed by ReadHeader makes the first row the header, so GetField can look
                // the field up by column name.
                csv.Read();            // skip 1st header
                csv.ReadHeader();
                while (csv.Read())
                {
                    var combinedKeyAndTranslation = csv.GetField("text");
                    // Splits at the first colon: "greet:Hi: there" gives key "greet" and text "Hi:
                    // there". A value with no colon gives -1, and Substring throws.
                    int colonIndex = combinedKeyAndTranslation.IndexOf(":");

                    var textKey = combinedKeyAndTranslation.Substring(0, colonIndex);
                    var text = combinedKeyAndTranslation.Substring(colonIndex + 1);

                    // Add throws on a key already present, so parsing the same program twice
                    // without RemoveKeys fails.
                    languageTranslations.translationsDictionary.Add(textKey, text);
                }
            }
        }
    }

    public void RemoveKeys(YarnProgram yarnScript)
    {
        foreach (YarnTranslation translation in yarnScript.localizations)
        {
            var csvFile = translation.text;

            var languageCode = translation.languageName.ToLower();

            // The table must already exist, as it does after ParseKeys of the same program;
            // otherwise the indexer throws.
            var languageTranslations = _translationsByLanguageCodeDictionary[languageCode];

            Configuration config = new Configuration(CultureInfo.InvariantCulture);
            using (var reader = new StringReader(csvFile.text))
            using (var csv = new CsvReader(reader, config))
            {
                csv.Read();            // skip 1st header
                csv.ReadHeader();
                while (csv.Read())
                {
                    var combinedKeyAndTranslation = csv.GetField("text");
                    int colonIndex = combinedKeyAndTranslation.IndexOf(":");

                    var textKey = combinedKeyAndTranslation.Substring(0, colonIndex);
                    languageTranslations.translationsDictionary.Remove(textKey);
                }
            }
        }
    }
}
