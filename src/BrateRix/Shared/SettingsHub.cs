namespace BrateRix.Shared;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

/// <summary>
/// What a mod owes the shared engine: a "SettingsWindowKey" hotkey in its own "General" section, its registration, and an offer of its copy of the engine, the newest of which installs the window.
/// </summary>
internal static class SettingsHub
{
    /// <summary>
    /// The version of this copy of the engine offered to the election; the newest copy wins.
    /// </summary>
    private const int Version = 6;

    /// <summary>The name of the window's own object.</summary>
    internal const string OwnGuid = "BrateRix.SettingsWindow";

    /// <summary>The section and key of a mod's window-key setting.</summary>
    internal const string KeySection = "General";
    /// <summary>
    /// These must match the literals Rebuild looks the key up by, or a mod's key is never listened
    /// to.
    /// </summary>
    internal const string KeyName = "SettingsWindowKey";

    /// <summary>Offers a mod to the window: its key setting, its description, its copy of this engine.</summary>
    internal static void Offer(object[] mod)
    {
        // Without a ConfigFile no key is bound, but the mod is still registered and offered.
        var cfg = mod[SettingsRegistry.ConfigAt] as ConfigFile;

        /*
        The window's key, in the mod's own "General" section; tagged as the host's, so presets leave it out unless asked for.
        */
        cfg?.Bind(KeySection, KeyName, new KeyboardShortcut(KeyCode.F10), new ConfigDescription("The key that opens and closes the settings window of every mod: the mod's settings by tab, with search, undo and presets.", null, new ConfigurationManagerAttributes { DispName = "Settings window key", Order = -1000 }, new SettingTags { Machine = true }));

        // Registers the mod's shape for the window.
        SettingsRegistry.Register(mod);

        /*
        Offers this copy of the engine; the newest copy offered installs the window.
        */
        SharedElection.Offers("BrateRix.Shared.SettingsWindow").Add(Version, mod[SettingsRegistry.NameAt], (Action)Install);
    }

    /// <summary>Elects the newest offered copy, which installs the window.</summary>
    internal static void Elect()
    {
        // Only the newest offered copy's Install runs, so one window is installed however many
        // mods carry this engine.
        SharedElection.Elect("BrateRix.Shared.SettingsWindow");
    }

    private static void Install()
    {
        var go = new GameObject(OwnGuid);
        // DontDestroyOnLoad keeps the window across scene loads; HideAndDontSave keeps it out of
        // the hierarchy and out of saved scenes.
        UnityEngine.Object.DontDestroyOnLoad(go);
        go.hideFlags = HideFlags.HideAndDontSave;
        // Added last, so the component's Awake runs on an object already persistent and hidden.
        go.AddComponent<SettingsHost>();
    }
}

/// <summary>
/// The attributes the configuration manager reads off a setting's tags.
/// </summary>
internal sealed class ConfigurationManagerAttributes
{
    /// <summary>The name shown for the setting.</summary>
    public string DispName;

    /// <summary>A sort key, higher first, among a mod's settings; absent sorts by declaration.</summary>
    public int? Order;

    /// <summary>The group a mod lists its settings under apart from its section.</summary>
    public string Category;

    /// <summary>Whether the setting is shown at all: false keeps it off rows though not off disk.</summary>
    public bool? Browsable;
}

/// <summary>
/// The window's singleton: its hotkeys, its open and closed, its position and size, the persisted controls, and the index of mods read off the registry.
/// </summary>
internal sealed class SettingsHost : MonoBehaviour
{
    internal static SettingsHost Instance;

    /// <summary>The window keys of every registered mod.</summary>
    internal readonly List<ConfigEntry<KeyboardShortcut>> Keys = [];

    /// <summary>Where the window was left, its centre's offset from the screen's centre and its size, persisted in the window's own config file.</summary>
    internal ConfigEntry<string> Place;

    /// <summary>How solid the window's wooden background is, 1 solid down to 0 the world's own colours over it, persisted and shared by every tab and every mod.</summary>
    internal ConfigEntry<float> Backdrop;

    /// <summary>The window's own scale over the game's UI scale, persisted.</summary>
    internal ConfigEntry<float> Scale;

    internal readonly SettingWriter Writer = new();
    internal List<ModModel> Mods = [];
    internal WindowShell Window;
    private float _staleCheck;
    private bool _syncing;

    private void Awake()
    {
        Instance = this;

        // The window's own settings, in a file of its own.
        var cfg = new ConfigFile(Path.Combine(Paths.ConfigPath, "BrateRix.SettingsWindow.cfg"), true);
        // Empty means centred at 1300 × 800.
        Place = cfg.Bind("Window", "Place", "", new ConfigDescription("Where the window was left: its centre's offset from the screen's and its size, in the window's units (x y width height); empty: the middle, 1300 × 800 at the window's scale."));
        Backdrop = cfg.Bind("Window", "Background", 1f, new ConfigDescription("How solid the window's wooden background is (its slider in the window's foot): 1 solid, 0 the world seen through it round the text and the controls.", new AcceptableValueRange<float>(0f, 1f)));
        Scale = cfg.Bind("Window", "Scale", 1f, new ConfigDescription("The window's own scale over the game's GUI scale (its slider in the window's foot): 1 as the game draws its menus, 0.6 to 1.1.", new AcceptableValueRange<float>(0.6f, 1.1f)));
    }

    private void Start()
    {
        // The model is built before the shell, which reads Mods.
        Rebuild();
        Debug.Log("[Settings] " + Describe());
        Window = new WindowShell(this);
        try
        {
            // A part that fails to attach is logged, and the window still opens without it.
            SettingsParts.Attach(Window);
        }
        catch (Exception ex)
        {
            Debug.LogWarning("[Settings] a part of the window failed to attach: " + ex);
        }

        // Other copies of the engine read the calls below by their place in the array, so the
        // order holds and new calls go at the end.
        GameHooks.Install(() => Window.IsOpen);

        // The calls other copies of the engine reach the window through: open, close, whether it is open, its description, the plain theme, and enter.
        AppDomain.CurrentDomain.SetData("BrateRix.Shared.SettingsWindow.calls", new object[] { new Action<string>(Open), new Action(Close), new Func<bool>(() => Window.IsOpen), new Func<string>(Describe), new Action(Theme.Plain), new Func<bool>(() => Window.IsOpen && SettingsParts.Enter(Window)) });
    }

    /// <summary>Opens the window on a named mod, a settings button's, or where it was left with none.</summary>
    internal void Open(string guid)
    {
        try
        {
            Window.Open(guid);
        }
        catch (Exception ex)
        {
            // Whatever was half built is discarded.
            Debug.LogWarning("[Settings] the window could not open: " + ex);
            // Discarded so the next Open starts from nothing rather than a half built window.
            Window.Discard();
        }
    }

    internal void Close()
    {
        Window?.Close();
    }

    private void Update()
    {
        if (Window == null)
        {
            return;
        }

        if (!Window.IsOpen)
        {
            if (KeyDown())
            {
                Open(null);
            }

            return;
        }

        /*
        The key closes unless a field is capturing it; Escape closes unless the window used it itself.
        */
        if (KeyDown() && !SettingsParts.Capturing || Input.GetKeyDown(KeyCode.Escape) && !SettingsParts.Escape(Window))
        {
            // && binds tighter than ||. Escape is passed to the window only when pressed, and a
            // window that used it stays open.
            Close();
            return;
        }

        /*
        Either enter key confirms, unless a field is capturing it.
        */
        if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))
        {
            if (!SettingsParts.Capturing)
            {
                SettingsParts.Enter(Window);
            }
        }

        // Not reached on the frame the window closes.
        Window.Tick();

        // Checked twice a second: a page whose mod went stale is redrawn.
        if (Time.unscaledTime > _staleCheck)
        {
            // Unscaled time, so the check keeps running while the game is paused or slowed.
            _staleCheck = Time.unscaledTime + 0.5f;
            if (Window.Mod != null && Window.Mod.Stale)
            {
                SettingsParts.Refresh(Window);
            }
        }
    }

    private bool KeyDown()
    {
        foreach (ConfigEntry<KeyboardShortcut> key in Keys)
        {
            // Any mod's key opens the window, though KeySet keeps them all alike.
            if (key.Value.IsDown())
            {
                return true;
            }
        }

        return false;
    }

    private void KeySet(object sender, EventArgs e)
    {
        // One window, one key: a change to any mod's key is carried to the others.
        if (_syncing || sender is not ConfigEntry<KeyboardShortcut> entry)
        {
            return;
        }

        _syncing = true;
        try
        {
            foreach (ConfigEntry<KeyboardShortcut> key in Keys)
            {
                // Entries already equal are left alone, so no needless change events or writes.
                if (key != entry && !key.Value.Equals(entry.Value))
                {
                    key.Value = entry.Value;
                }
            }
        }
        finally
        {
            _syncing = false;
        }
    }

    internal string Describe()
    {
        // Rebuilt when a mod went stale or the language changed since the model was built.
        if (Mods.Any(m => m.Stale || m.Russian != SettingsLanguage.Russian))
        {
            Rebuild();
        }

        return string.Join("; ", Mods.Select(m => $"{m.Name}: {m.Tabs.Count} tabs ({string.Join(", ", m.Tabs.Select(t => (t.Name ?? t.Title) + " " + t.Items.Select(i => i.Listed).Distinct().Count()))}), {m.Items.Count} settings, {m.Items.Count(i => i.Machine)} machine, {m.Hidden.Count} hidden, {m.Items.Count(i => i.SwitchOf != null)} switched, {m.Items.Count(i => i.Needs != null)} gated, {m.Items.Count(i => i.Restart)} restart"
                                                + (m.Russian ? $", {m.Untranslated.Count} untranslated{(m.Untranslated.Count > 0 ? " (" + string.Join(", ", m.Untranslated.Take(8)) + ")" : "")}" : "")));
    }

    /// <summary>Rebuilds the model off every registered mod's own declaration.</summary>
    internal void Rebuild()
    {
        // Read first so every model is built in the current language.
        SettingsText.ReadLanguage();
        var built = new List<ModModel>();
        foreach (object[] mod in SettingsRegistry.Mods())
        {
            try
            {
                // Each mod is built on its own, so one failing declaration drops only that mod.
                built.Add(ModModel.Build(mod));
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[Settings] {mod[SettingsRegistry.NameAt]}'s settings could not be read: {ex.Message}");
            }
        }

        // OrderBy is stable: mods with equal places keep registration order.
        Mods = built.OrderBy(m => m.Place).ToList();

        /*
        Listens to every registered mod's window key.
        */
        foreach (object[] mod in SettingsRegistry.Mods())
        {
            if (mod[SettingsRegistry.ConfigAt] is ConfigFile cfg
                && cfg.TryGetEntry("General", "SettingsWindowKey", out ConfigEntry<KeyboardShortcut> key)
                && !Keys.Contains(key))
            {
                Keys.Add(key);
                key.SettingChanged += KeySet;
            }
        }
    }
}
