using System.Collections.Generic;
using System.Linq;
using System.Text;
using Example;
using UnityEngine;
using UnityEngine.UI;
using Yarn.Unity;
using Zenject;

/// <summary>The shared services as the story-mode scene holds them: localisation (with its string tables),
/// the dialogue runner and the screen effects canvas.</summary>
static class PresentationRig
{
    /// <summary>A dialogue runner with in-memory variables, bound in the container.</summary>
    public static DialogueRunner Dialogue(DiContainer container)
    {
        var runner = Wiring.Add<DialogueRunner>("Dialogue runner");
        runner.variableStorage = runner.gameObject.AddComponent<InMemoryVariableStorage>();
        container.Bind<DialogueRunner>().FromInstance(runner);
        container.Bind<VariableStorageBehaviour>().FromInstance(runner.variableStorage);
        return runner;
    }

    /// <summary>
    /// A LocalizationService over one localisation program, initialised (en-us first), and bound. Each language is
    /// (code, localized name, key/text pairs); the CSV rows are "key:text" in the "text" column.
    /// </summary>
    public static LocalizationService Localization(DiContainer container, params (string code, string name, Dictionary<string, string> texts)[] languages)
    {
        if (!container.HasBinding<DialogueRunner>()) Dialogue(container);
        var service = Wiring.Add<LocalizationService>("Localization");
        var program = ScriptableObject.CreateInstance<YarnProgram>();
        program.localizations = languages.Select(l => new YarnTranslation { languageName = l.code, text = new TextAsset(Csv(l.texts)) }).ToArray();
        service.languages = languages.Select(l => new LocalizationService.Language { name = l.name, localizedName = l.name, languageCode = l.code }).ToList();
        service.Set("localizationFiles", new[] { program });
        container.Inject(service);
        service.Initialize();
        container.Bind<LocalizationService>().FromInstance(service);
        return service;
    }

    static string Csv(Dictionary<string, string> texts)
    {
        var csv = new StringBuilder("id,text\n");
        int row = 0;
        foreach (var pair in texts) csv.Append("line").Append(row++).Append(",\"").Append(pair.Key).Append(':').Append(pair.Value.Replace("\"", "\"\"")).Append("\"\n");
        return csv.ToString();
    }

    public static Dictionary<string, string> Texts(params string[] keyThenText)
    {
        var texts = new Dictionary<string, string>();
        for (int i = 0; i < keyThenText.Length; i += 2) texts[keyThenText[i]] = keyThenText[i + 1];
        return texts;
    }

    /// <summary>The screen effects canvas: flash, fade, transition and static images, fullscreen text, lives and score panels.</summary>
    public static ScreenEffectsManager ScreenEffects(DiContainer container)
    {
        if (!container.HasBinding<LocalizationService>()) Localization(container, ("en-us", "English", Texts()));
        var canvas = new GameObject("Screen effects canvas");
        canvas.SetActive(false);
        var manager = canvas.AddComponent<ScreenEffectsManager>();
        var flash = Wiring.Add<UIFadeable>("Flash", canvas.transform);
        flash.gameObject.AddComponent<Image>();
        var text = Wiring.Add<SuperTextMesh>("Fullscreen text", canvas.transform);
        text.gameObject.AddComponent<UIFadeable>();
        manager.fullscreenText = text;
        manager.Set("flashImage", flash)
            .Set("fadeImage", Wiring.Add<Image>("Fade", canvas.transform))
            .Set("transitionImage", Wiring.Add<Image>("Transition", canvas.transform))
            .Set("staticNoiseImage", Wiring.Add<Image>("Static", canvas.transform))
            .Set("playerLivesUI", Wiring.Add<UIFadeable>("Lives", canvas.transform))
            .Set("scoreUI", Wiring.Add<UIFadeable>("Score", canvas.transform))
            .Set("staticNoiseSFX", AudioClip.Create("static", 44100, 1, 44100, false))
            .Set("vortexSFX", AudioClip.Create("vortex", 44100 * 3, 1, 44100, false));
        container.InjectGameObject(canvas);
        canvas.SetActive(true);
        container.Bind<ScreenEffectsManager>().FromInstance(manager);
        return manager;
    }
}
