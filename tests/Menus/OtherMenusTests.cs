/*
 * Builds the credits screen and the pause menu on bare GameObjects, fills their private fields by
 * name with Set, and drives them through engine steps. The credits test traces scroll, fade-out,
 * return to the top and fade-in over counted steps. The pause test checks which list entries are
 * present, and in what order, as the menu switches modes.
 */
using Example;
using UnityEngine;
using Xunit;

/// <summary>Credits and the pause menu's own item logic (the pause, settings, meta and debug menus are driven
/// through the start in MenuStartTests).</summary>
public class OtherMenusTests : EngineTestBase
{
    [Fact]
    public void CreditsScrollOneContentHeightFadeBackToTheTopAndLoop()
    {
        var credits = Wiring.Add<CreditsScreen>("Credits");
        var content = new GameObject("Content", typeof(RectTransform)).GetComponent<RectTransform>();
        content.SetParent(credits.transform, false);
        content.sizeDelta = new Vector2(800f, 1200f);
        var group = credits.gameObject.AddComponent<CanvasGroup>();
        // At 600 per second, 60 steps (one second) move the content 600, half of its 1200 height.
        credits.Set("scrollSpeedPerSecond", 600f).Set("scrollableContent", content).Set("canvasGroup", group);

        // After 300 steps the one-shot scroll rests at 600 instead of running on.
        credits.SurpriseCredditsScrollUp();
        EngineHost.Run(60 * 5);
        Assert.Equal(600f, content.anchoredPosition.y, 0);

        // The looping scroll starts again from 0.
        credits.ResetThenStartScrollAndLoop();
        Assert.Equal(0f, content.anchoredPosition.y);
        EngineHost.Run(60);
        Assert.Equal(600f, content.anchoredPosition.y, 0);
        // After 105 more steps the group has faded to 0; two steps later the content is back near
        // the top, and after 45 more the alpha is 1 again while the scroll has passed 400.
        EngineHost.Run(60 + 45);
        Assert.Equal(0f, group.alpha, 2);
        EngineHost.Run(2);
        Assert.True(content.anchoredPosition.y < 30f);
        EngineHost.Run(45);
        Assert.Equal(1f, group.alpha, 2);
        Assert.True(content.anchoredPosition.y > 400f);
    }

    [Fact]
    public void PauseMenuEntriesAreInsertedAtTheirPlaceAndRemovedForGameOver()
    {
        var list = Wiring.Add<MenuList>("Pause list");
        // Only active entries are added, so inactive ones start outside the list and the pause
        // menu has to insert them at their place.
        MenuListButtonItem Entry(string name, bool active)
        {
            var entry = Wiring.Add<MenuListButtonItem>(name, list.transform);
            entry.gameObject.SetActive(active);
            if (active) list.AddItem(entry);
            return entry;
        }
        var continueButton = Entry("Continue", true);
        var retry = Entry("Retry", false);
        var reset = Entry("Reset boss", false);
        var skip = Entry("Skip boss", false);
        var settings = Entry("Settings", true);
        var pause = Wiring.Add<PauseMenu>("Pause menu");
        pause.Set("_pauseMenuList", list).Set("_continueButton", continueButton).Set("_retryButton", retry)
            .Set("_skipButton", skip).Set("_resetBossButton", reset);
        // Sets the index and returns whichever item then reports selected, so each index maps to
        // exactly one entry.
        MenuListItemBase At(int index)
        {
            list.listIndex = index;
            return System.Array.Find(new MenuListItemBase[] { continueButton, retry, reset, skip, settings }, item => item.selected);
        }

        // Reset and skip go in right after Continue; Retry stays out until gameplay mode puts it
        // before them.
        pause.EnableResetBossButton(9, 14);
        Assert.Equal(new MenuListItemBase[] { continueButton, reset, skip, settings }, new[] { At(0), At(1), At(2), At(3) });
        pause.SetMenuAsGameplayMode();
        Assert.Equal(new MenuListItemBase[] { continueButton, retry, reset, skip, settings }, new[] { At(0), At(1), At(2), At(3), At(4) });

        // Dropping the reset button and switching to story mode leave only Continue and Settings.
        pause.DisableResetBossButton();
        pause.SetMenuAsStoryMode();
        Assert.Equal(new MenuListItemBase[] { continueButton, settings }, new[] { At(0), At(1) });
        Assert.False(reset.gameObject.activeSelf);
        // Running out of lives removes Continue, leaving one item, and the next stage load puts it
        // back first.
        pause.OnOutOfLives();
        Assert.Equal(1, list.itemsCount);
        Assert.False(continueButton.gameObject.activeSelf);
        pause.OnStageLoaded();
        Assert.Same(continueButton, At(0));

        pause.screenGroup = Wiring.Add<UIScreenGroup>("Pause screens");
        var languages = Wiring.Add<UIScreen>("Languages", pause.screenGroup.transform);
        // The language screen becomes visible only after one step.
        pause.Set("_languageSelectionScreen", languages).OpenLanguageSelectionScreen();
        EngineHost.Step();
        Assert.True(languages.isVisible);
    }
}
