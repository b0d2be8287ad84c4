using System.Linq;
using Example;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

public class NumpadUnlockscreenTests : EngineTestBase
{
    [Fact]
    public void TheRightCodeUnlocksAndAWrongOneLocksTheKeysForASecond()
    {
        var arena = new Arena();
        Transform holder = arena.Holder("Safe door");
        var pad = arena.Add<NumpadUnlockscreen>("Numpad", holder);
        var matrix = arena.Add<UIButtonsMatrix>("Keys", pad.transform);
        // Digit buttons as the scene wires them: activating key d inserts d.
        var keys = Enumerable.Range(0, 10).Select(d =>
        {
            var key = arena.Add<MenuListButtonItem>("Key " + d, matrix.transform);
            key.onActivate.AddListener(() => pad.InsertNumber(d));
            return key;
        }).ToArray();
        var display = arena.Add<SuperTextMesh>("Display", pad.transform);
        matrix.Set("_items", keys.Cast<MenuListItemBase>().ToList());
        pad.correctCombination = "2468";
        pad.Set("_numberText", display).Set("_buttonsMatrix", matrix).Set("yarnKeyOnUnlock", "$vaultOpen");
        bool opened = false;
        pad.onSuccess.AddListener(() => opened = true);
        arena.Start();
        arena.Activate(holder);
        var input = arena.player.GetComponent<PlayerInput>();
        Assert.Equal("UI", input.currentActionMap.name);

        void Type(params int[] digits) => digits.ToList().ForEach(d => keys[d].ActivateEvent());
        Type(2, 4, 6, 9, 1);
        Assert.Equal("2469", display.text);
        Assert.False(matrix.enabled);
        arena.Run(1.05f);
        Assert.True(matrix.enabled);
        Assert.False(opened);

        for (int i = 0; i < 5; i++)
        {
            pad.RemoveLastDigit();
        }
        Assert.Equal("", display.text);
        Type(2, 4, 6, 8);
        Assert.True(arena.variables.GetValue("$vaultOpen").AsBool);
        Assert.False(matrix.enabled);
        arena.Run(1.05f);
        Assert.True(opened);
        Assert.False(pad.gameObject.activeSelf);
        Assert.Equal("Player", input.currentActionMap.name);
        Assert.Empty(EngineHost.errors);
    }
}
