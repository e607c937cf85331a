namespace BrateRix.Shared;

using System;
using HarmonyLib;
using UnityEngine;

/// <summary>
/// Keeps the game off the mouse and the keys while the window is open: the game's own test for an open menu answers yes, and the cursor is freed and given back.
/// </summary>
internal static class GameHooks
{
    private static Func<bool> _isOpen;
    private static bool _held, _patched;
    private static CursorLockMode _lockWas;
    private static bool _visibleWas;

    /// <summary>Hooks the game's Menu.IsVisible, which the game asks before it takes the mouse and keys; found by name, so a game without it is left alone.</summary>
    public static void Install(Func<bool> isOpen)
    {
        _isOpen = isOpen;
        if (_patched)
        {
            return;
        }

        var visible = AccessTools.TypeByName("Menu")?.GetMethod("IsVisible", AccessTools.all, null, Type.EmptyTypes, null);
        if (visible == null || visible.ReturnType != typeof(bool))
        {
            Debug.LogWarning("[Settings] the game's Menu.IsVisible was not found; the game keeps its input while the window is open");
            return;
        }

        _patched = true;
        new Harmony(SettingsHub.OwnGuid).Patch(visible, postfix: new HarmonyMethod(typeof(GameHooks), nameof(MenuVisible)));
    }

    private static void MenuVisible(ref bool __result)
    {
        if (!__result && _isOpen != null && _isOpen())
        {
            __result = true;
        }
    }

    /// <summary>Frees the cursor, keeping how the game had it; opening twice keeps the first.</summary>
    public static void Opened()
    {
        if (_held)
        {
            return;
        }

        _held = true;
        _lockWas = Cursor.lockState;
        _visibleWas = Cursor.visible;
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
    }

    /// <summary>Gives the cursor back as the game had it; closing twice does it once.</summary>
    public static void Closed()
    {
        if (!_held)
        {
            return;
        }

        _held = false;
        Cursor.lockState = _lockWas;
        Cursor.visible = _visibleWas;
    }
}
