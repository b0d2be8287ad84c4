using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace Example
{
    /// <summary>The language table: the interface strings the code looks up, one CSV per language in example/Data.</summary>
    public static class LocalizationData
    {
        public static List<LocalizationService.Language> Languages() => new List<LocalizationService.Language>
        {
            new LocalizationService.Language { name = "English", localizedName = "English", languageCode = "en-US" }
        };

        public static YarnProgram Load()
        {
            var program = ScriptableObject.CreateInstance<YarnProgram>();
            program.name = "Localization";
            var texts = new List<YarnTranslation>();
            foreach (LocalizationService.Language language in Languages())
            {
                string path = Path.Combine(AppContext.BaseDirectory, "Data", $"localization-{language.languageCode}.csv");
                texts.Add(new YarnTranslation { languageName = language.languageCode, text = new TextAsset(File.ReadAllText(path)) });
            }
            program.localizations = texts.ToArray();
            return program;
        }
    }

    /// <summary>The dialogue programs: the game's .yarn scripts are assets that are not here, so each is a blank placeholder.</summary>
    public static class DialogueData
    {
        public static YarnProgram GlobalProgram() => YarnProgram.FromSource("Global", "");

        /// <summary>A program whose named nodes exist and hold nothing.</summary>
        public static YarnProgram Placeholder(string name, params string[] nodes) =>
            YarnProgram.FromSource(name, string.Concat(System.Array.ConvertAll(nodes, node => $"title: {node}\n---\n===\n")));
    }

    /// <summary>Sound clips: silent placeholders of the clip's length (no audio is played here).</summary>
    public static class Clips
    {
        public static AudioClip Silent(string name, float seconds) => AudioClip.Create(name, (int)(44100 * seconds), 2, 44100, false);

        /// <summary>
        /// Gives every empty sound slot of the components what the inspector holds: a sound or music command (a child
        /// playing a silent clip of one second) or a silent clip, one for an empty array.
        /// </summary>
        public static T FillUnset<T>(T component) where T : Component
        {
            FillUnset(new Component[] { component });
            return component;
        }

        public static void FillUnset(params Component[] components)
        {
            foreach (Component target in components)
            {
                for (Type type = target.GetType(); type != typeof(MonoBehaviour); type = type.BaseType)
                {
                    foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        Type element = field.FieldType.IsArray ? field.FieldType.GetElementType() : field.FieldType;
                        object current = field.GetValue(target);
                        if ((current is Array array && array.Length > 0) || current as UnityEngine.Object != null) continue;
                        UnityEngine.Object sound = element == typeof(AudioClip) ? Silent(field.Name, 1f)
                            : element == typeof(PlaySoundMonoCommand) ? Desktop4Scene.Sound(field.Name, target.transform, 1f)
                            : element == typeof(ChangeBackgroundMusic) ? (UnityEngine.Object)Desktop4Scene.Music(field.Name, target.transform)
                            : null;
                        if (sound == null) continue;
                        if (field.FieldType.IsArray)
                        {
                            var one = Array.CreateInstance(element, 1);
                            one.SetValue(sound, 0);
                            field.SetValue(target, one);
                        }
                        else field.SetValue(target, sound);
                    }
                }
            }
        }
    }

    /// <summary>Timelines: placeholders of the timeline's length (their tracks animate art that is not here).</summary>
    public static class Timelines
    {
        public static UnityEngine.Playables.PlayableAsset Placeholder(string name, double seconds)
        {
            var timeline = ScriptableObject.CreateInstance<Timeline>();
            timeline.name = name;
            timeline.length = seconds;
            return timeline;
        }

        class Timeline : UnityEngine.Playables.PlayableAsset
        {
            public double length;
            public override double duration => length;
        }
    }

    /// <summary>The four files the game writes for Lumi, as the LumiFileManager's list holds them (blank contents).</summary>
    public static class LumiFilesData
    {
        public static LumiFileManager.LumiFile[] Files()
        {
            string desktop = Install.DesktopFolder;
            LumiFileManager.LumiFile Text(string name, bool onStart) => new LumiFileManager.LumiFile
            {
                name = name,
                createFileOnStart = onStart,
                sourceFileType = LumiFileManager.SourceFileType.text,
                textContent = new TextAsset(name),
                targetFolderPath = desktop
            };
            var files = new[] { Text("Lumi_1.txt", true), Text("Lumi_2.txt", false), Text("Lumi's website", false), Text("Lumi_4.txt", false) };
            // The third is a shortcut in Downloads to Lumi's website, a page among the game's files.
            files[2].isSpecialFolder = true;
            files[2].specialFolder = KnownFolder.Downloads;
            files[2].isShortcut = true;
            files[2].shortcutPath = Path.Combine("StreamingAssets", "Lumi's website", "Lumi's website.html");
            return files;
        }
    }
}
