/*
 * Tests the shared settings window that the plug-in installs, driving it through key presses,
 * button clicks and synthetic drags on its UI objects. Results are read from the plug-in's config
 * entries, the window's active objects, files under the config path and the log. The constructor
 * clears the process-wide election slots kept as AppDomain data, the installed host and the game's
 * language, so each test starts with no window offered. A log listener gathers every warning and
 * error, and Dispose fails the test if any was heard, even when its own assertions passed. Most
 * lookups go by object name and match only active objects.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BrateRix.Shared;
using Example;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace WeatherOverhaul.Tests;

// The maker's settings window as the plug-in offers it: the key, the election, tabs, rows and the
// writer's undo, search, the Weathers page, presets, the curve and colour editors, Russian, and the
// migration of old defaults. Each test starts as a fresh game process would: no offers, no window.
public class SettingsWindowTests : IDisposable
{
    /// <summary>
    /// Base key of the AppDomain data slots; FreshProcess clears the four parts kept under it.
    /// </summary>
    private const string Slot = "BrateRix.Shared.SettingsWindow";
    private readonly System.Collections.Generic.List<string> _faults = new();

    /// <summary>
    /// The log listener is hooked before FreshProcess, so anything logged while resetting counts
    /// too.
    /// </summary>
    public SettingsWindowTests()
    {
        Application.logMessageReceived += Heard;
        FreshProcess();
    }

    // The election, the registry and the game's language live for the whole process.
    private static void FreshProcess()
    {
        // AppDomain data lives as long as the process, so each slot is set back to null, and
        // clearing SettingsHost.Instance drops the installed host.
        foreach (var part in new[] { ".offers", ".elected", ".mods", ".calls" })
            AppDomain.CurrentDomain.SetData(Slot + part, null);
        SettingsHost.Instance = null;
        Localization.instance.SetLanguage("English");
    }

    // Nothing the window does may throw or warn, in the loop or in its handlers.
    private void Heard(string text, string stack, LogType type)
    {
        // Any log type other than a plain Log, such as a warning, error or exception, is recorded
        // as a fault.
        if (type != LogType.Log) _faults.Add(type + ": " + text);
    }

    public void Dispose()
    {
        Application.logMessageReceived -= Heard;
        // Unhooks first so no listener outlives the test, then fails it if any fault was recorded.
        Assert.Empty(_faults);
    }

    private static WindowShell Window => SettingsHost.Instance.Window;

    private static StandInHost Opened()
    {
        // F10 opens the window, and the key is read on the next frame.
        var host = Harness.InWorld();
        Input.Press(KeyCode.F10);
        host.Frames(1);
        Assert.True(Window.IsOpen);
        return host;
    }

    private static ConfigEntryBase Entry(StandInHost host, string section, string key) =>
        host.Plugin.Config[new ConfigDefinition(section, key)];

    private static GameObject Find(string name, GameObject under = null) =>
        (under ?? Window.Root).GetComponentsInChildren<Transform>().Select(t => t.gameObject)
            .FirstOrDefault(g => g.activeInHierarchy && g.name == name) ?? throw new Xunit.Sdk.XunitException("nothing named " + name);

    private static bool Shows(string name) =>
        Window.Root.GetComponentsInChildren<Transform>().Any(t => t.gameObject.activeInHierarchy && t.name == name);

    /// <summary>
    /// Calls the button's click handler directly with a left-button event, without any raycast
    /// through the event system.
    /// </summary>
    private static void Click(GameObject go) =>
        go.GetComponent<Button>().OnPointerClick(new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left });

    private static void Click(string name, GameObject under = null) => Click(Find(name, under));

    // Presses on a control at one point of its rectangle (0..1 each way), drags to another, lets go.
    private static void Drag(GameObject go, Vector2 from, Vector2 to)
    {
        // GetWorldCorners fills bottom-left at 0 round to top-right at 2, so a point (u, v) lerps
        // between corners 0 and 2; unclamped, so points outside the control such as v 40 also
        // work.
        var corners = new Vector3[4];
        ((RectTransform)go.transform).GetWorldCorners(corners);
        Vector2 At(Vector2 u) => new(Mathf.LerpUnclamped(corners[0].x, corners[2].x, u.x), Mathf.LerpUnclamped(corners[0].y, corners[2].y, u.y));
        var drag = go.GetComponent<BrateRix.Shared.Drag>();
        // Press at from, one drag step at the midpoint, one at to, then release at to.
        var e = new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left, position = At(from) };
        drag.OnPointerDown(e);
        e.position = At(Vector2.Lerp(from, to, 0.5f));
        drag.OnDrag(e);
        e.position = At(to);
        drag.OnDrag(e);
        drag.OnPointerUp(e);
    }

    [Fact]
    public void TheKeyOpensAndClosesTheWindowEscapeClosesItAndItsCanvasIsBuiltOnce()
    {
        var host = Opened();
        var canvas = Window.Root;
        // The open window shows the menu and the cursor.
        Assert.True(Menu.IsVisible());
        Assert.True(Cursor.visible);

        Input.Press(KeyCode.F10);
        host.Frames(1);
        Assert.False(Window.IsOpen);
        Assert.False(Menu.IsVisible());

        Input.Press(KeyCode.F10);
        host.Frames(1);
        Assert.True(Window.IsOpen);
        // Reopening reuses the same canvas, and only one canvas of that name exists in the scene.
        Assert.Same(canvas, Window.Root);
        Assert.Single(UnityEngine.Object.FindObjectsOfType<Canvas>(), c => c.name == "BrateRix.SettingsWindow.Canvas");

        // Escape puts the search away first, then closes the window.
        Window.Search.text = "haze";
        Input.Press(KeyCode.Escape);
        host.Frames(1);
        Assert.True(Window.IsOpen);
        Assert.Equal("", Window.Search.text);
        Input.Press(KeyCode.Escape);
        host.Frames(1);
        Assert.False(Window.IsOpen);
    }

    [Fact]
    public void OfTheMakersCopiesOfferedTheNewestInstallsTheWindowOnce()
    {
        int older = 0;
        // An older copy offered at 5 loses to the plug-in's own copy, which installs its host; a
        // second Elect keeps that host and never calls the older callback.
        SharedElection.Offers(Slot).Add(5, "Older mod", () => older++);
        Harness.InWorld();
        var host = SettingsHost.Instance;
        Assert.NotNull(host);
        SettingsHub.Elect();
        Assert.Same(host, SettingsHost.Instance);
        Assert.Equal(0, older);

        // After a reset a copy offered at 7 outranks the plug-in's: its callback runs once and the
        // plug-in's host is not installed.
        FreshProcess();
        int newer = 0;
        SharedElection.Offers(Slot).Add(7, "Newer mod", () => newer++);
        Harness.InWorld();
        SettingsHub.Elect();
        Assert.Equal(1, newer);
        Assert.Null(SettingsHost.Instance);
    }

    [Fact]
    public void TabsAndGroupsFollowTheConfigLayoutWithGeneralFoldedIntoSky()
    {
        Opened();
        // General has no tab of its own; its group comes first on the Sky tab.
        Assert.Equal(new[] { "Sky", "Air", "Precipitation", "Puddles", "Weathers" }, Window.Tabs.Select(t => t.Title));
        var groups = Window.ListArea.GetComponentsInChildren<Transform>().Where(t => t.name.StartsWith("Group ")).Select(t => t.name).ToList();
        Assert.Equal("Group General", groups[0]);
        Assert.Contains("Group Lighting", groups);
        Assert.Contains("Group Lightning", groups);
        Assert.True(Shows("Row General/Profile"));

        Click("Tab Air");
        Assert.True(Shows("Group Fireflies"));
        Click("Tab Precipitation");
        Assert.True(Shows("Group Wet surfaces"));
        Assert.True(Shows("Group Snow cover"));
    }

    [Fact]
    public void ASwitchAChoiceAndASliderWriteTheirEntriesAndUndoTakesBackTheDraggedOne()
    {
        var host = Opened();
        var fog = Entry(host, "Sky", "HorizonFog");
        var layer = Entry(host, "Sky", "HighLayer");
        var variant = Entry(host, "Sky", "CloudVariant");
        var layerWas = layer.GetSerializedValue();

        Click("Toggle", Find("Row Sky/HorizonFog"));
        Assert.Equal(false, fog.BoxedValue);
        // The last Step button in the HighLayer row changes that entry's value.
        Click(Find("Row Sky/HighLayer").GetComponentsInChildren<Button>().Last(b => b.name == "Step").gameObject);
        Assert.NotEqual(layerWas, layer.GetSerializedValue());

        // A drag writes as it goes and closes one step on release.
        var max = ((AcceptableValueRange<int>)variant.Description.AcceptableValues).MaxValue;
        int steps = 0;
        // Writer.Changed counts undo steps; the drag must add exactly one, however many values it
        // wrote on the way.
        Window.Host.Writer.Changed += () => steps++;
        Drag(Find("Slider", Find("Row Sky/CloudVariant")), new Vector2(0.5f, 0.5f), new Vector2(1f, 0.5f));
        Assert.Equal(max, variant.BoxedValue);
        Assert.Equal(1, steps);

        // Undo takes back only the drag's step: the variant returns to 0 while the switch and the
        // stepped value keep theirs.
        Click("Button Undo", Find("Details"));
        Assert.Equal(0, variant.BoxedValue);
        Assert.Equal(false, fog.BoxedValue);
        Assert.NotEqual(layerWas, layer.GetSerializedValue());
    }

    [Fact]
    public void ATypedValueTheEntryRefusesIsNotWrittenAndTheWindowSaysWhy()
    {
        var host = Opened();
        // Takes the first text field in a Sky row; the row's name after "Row Sky/" is the entry's
        // key.
        var row = Window.ListArea.GetComponentsInChildren<TMP_InputField>().First(f => f.transform.parent.parent.name.StartsWith("Row Sky/"));
        var entry = Entry(host, "Sky", row.transform.parent.parent.name.Substring("Row Sky/".Length));
        var was = entry.GetSerializedValue();
        // Ending an edit with text the entry cannot take leaves the serialized value unchanged,
        // and the note quotes the refused text.
        row.onEndEdit.Invoke("plenty");
        Assert.Equal(was, entry.GetSerializedValue());
        Assert.Contains("\"plenty\" is not a value of this setting", Find("Note").GetComponent<TextMeshProUGUI>().text);
    }

    [Fact]
    public void SearchFindsHazeAndGoesToTheSetting()
    {
        Opened();
        Window.Search.text = "haze";
        // SearchCount shows the number of hits as text.
        Assert.True(int.Parse(Window.SearchCount.text) > 0);
        // Clicking a result switches to its tab, selects its row and closes the result list.
        Click("Result Air/Haze");
        Assert.Equal("Air", Window.Tab.Title);
        Assert.Equal("Haze", SettingsParts.Rows.Current.Key);
        Assert.False(Shows("Search results"));
    }

    [Fact]
    public void TheWeathersPageShowsAWeatherNowAndStopsIt()
    {
        var host = Opened();
        Click("Tab Weathers");
        Click("Item Snow");
        Click("Button Show this weather now");
        // The button sets the game's debug environment; after 90 frames the game's own current
        // environment is Snow.
        Assert.Equal("Snow", EnvMan.instance.m_debugEnv);
        host.Frames(90);                                  // the game's blend into it
        Assert.Equal("Snow", EnvMan.instance.GetCurrentEnvironment().m_name);
        var button = Find("Button Show this weather now");
        Assert.Equal("Stop showing", button.GetComponentInChildren<TextMeshProUGUI>().text);
        Click(button);
        // While shown the label reads Stop showing, and clicking it clears m_debugEnv.
        Assert.Equal("", EnvMan.instance.m_debugEnv);

        // Closing the window stops a weather still shown.
        Click("Button Show this weather now");
        // Closing the window with F10 while a weather is shown clears it too.
        Input.Press(KeyCode.F10);
        host.Frames(1);
        Assert.Equal("", EnvMan.instance.m_debugEnv);
    }

    [Fact]
    public void APresetIsSavedReadBackPlannedAndAppliedAsOneStep()
    {
        var host = Opened();
        var fog = Entry(host, "Sky", "HorizonFog");
        var puddles = Entry(host, "Puddles", "Enabled");
        var profile = Entry(host, "General", "Profile");
        // The preset is saved with the switch off.
        fog.BoxedValue = false;

        Click("Button Presets");
        Click("Button Save to file…");
        Click("Button Save file");
        // The file lands under the config path in presets, a folder for the mod id, with the
        // default file name.
        var file = Path.Combine(Paths.ConfigPath, "presets", "ru.renvitia.weatheroverhaul", "Weather Overhaul preset.cfg");
        Assert.Contains("HorizonFog = false", File.ReadAllText(file));
        // Appends a General section and an unknown section, and changes the header's machine line
        // from no to yes.
        File.AppendAllText(file, "\n[General]\nProfile = High\n\n[Nowhere]\nOdd = 1\n");
        File.WriteAllText(file, File.ReadAllText(file).Replace("# machine = no", "# machine = yes"));

        // Both entries change after saving, so the loaded plan has differences to list.
        fog.BoxedValue = true;
        puddles.BoxedValue = false;
        Click("Button Presets");
        Click("Button Load from file…");
        Click("File Weather Overhaul preset");
        // The plan lists each change with its new value, marks the unknown key as skipped, and
        // shows the Profile row.
        Assert.Contains("→ off", Find("Change Sky/HorizonFog").GetComponent<TextMeshProUGUI>().text);
        Assert.Contains("→ on", Find("Change Puddles/Enabled").GetComponent<TextMeshProUGUI>().text);
        Assert.EndsWith("unknown, skipped", Find("Change Nowhere/Odd").GetComponent<TextMeshProUGUI>().text);
        Assert.True(Shows("Change General/Profile"));

        int steps = 0;
        Window.Host.Writer.Changed += () => steps++;
        // Apply writes every change as one undo step; Profile stays Auto although the plan listed
        // it, and the unknown key is not added to the config.
        Click("Button Apply");
        Assert.Equal(1, steps);
        Assert.Equal(false, fog.BoxedValue);
        Assert.Equal(true, puddles.BoxedValue);
        Assert.Equal(ProfileSetting.Auto, profile.BoxedValue);
        Assert.False(host.Plugin.Config.ContainsKey(new ConfigDefinition("Nowhere", "Odd")));
    }

    [Fact]
    public void APresetForAnotherModOrForNoModIsRefused()
    {
        Opened();
        // A preset naming another mod id is refused with that id in the error and no Apply button;
        // one naming no mod is refused asking which mod.
        SettingsParts.Presets.Import(Window.Mod, "# mod = someone.else\n[Sky]\nHorizonFog = false\n");
        Assert.Contains("someone.else", Find("Error").GetComponent<TextMeshProUGUI>().text);
        Assert.False(Shows("Button Apply"));
        SettingsParts.Presets.Import(Window.Mod, "[Sky]\nHorizonFog = false\n");
        Assert.Contains("which mod", Find("Error").GetComponent<TextMeshProUGUI>().text);
    }

    [Fact]
    public void TheCurveEditorAndTheColourWheelWriteTheirEntries()
    {
        var host = Opened();
        Click("Tab Air");
        Click("Row Air/ShaftBrightnessLow");
        var curve = Entry(host, "Air", "ShaftBrightnessLow");
        // The details' column would give the editor its 280 units of height; the stand-in's layout groups move nothing.
        ((RectTransform)Find("Editor").transform).sizeDelta = new Vector2(330f, 280f);
        var first = Find("Details").GetComponentsInChildren<Image>().First(i => i.name == "Point").gameObject;
        // Dragging the first point from its centre far upward lifts its value to 2 in the
        // serialized curve, while the other points keep theirs.
        Drag(first, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 40f));
        Assert.Equal("0:2, 0.2:0.4, 0.5:0.5, 0.8:0.6, 1:0.7", curve.GetSerializedValue());

        Click("Tab Puddles");
        Click("Row Puddles/WaterTint");
        var tint = Entry(host, "Puddles", "WaterTint");
        // Dragging from the wheel's centre to its right edge gives a red colour: red above 0.1,
        // green and blue below 0.01.
        Drag(Find("Wheel"), new Vector2(0.5f, 0.5f), new Vector2(1f, 0.5f));
        var c = (Color)tint.BoxedValue;
        Assert.True(c.r > 0.1f && c.g < 0.01f && c.b < 0.01f, c.ToString());
    }

    [Fact]
    public void WithTheGameInRussianTheTabNamesComeFromSettingsRussian()
    {
        Localization.instance.SetLanguage("Russian");
        try
        {
            Opened();
            // Words(null) returns a lookup by language and key; each tab title must equal the
            // Russian word for "tab/" plus its English title, and none may be null.
            var words = SettingsRussian.Words(null);
            Assert.Equal(new[] { "Sky", "Air", "Precipitation", "Puddles", "Weathers" }.Select(t => words("Russian", "tab/" + t)),
                Window.Tabs.Select(t => t.Title));
            Assert.DoesNotContain(null, Window.Tabs.Select(t => t.Title));
        }
        finally
        {
            // The language is process-wide, so it is set back even when an assertion fails.
            Localization.instance.SetLanguage("English");
        }
    }

    [Fact]
    public void OldDefaultsAreTakenOnceAndValuesSetByHandAreKept()
    {
        var root = StandInHost.TempRoot();
        Directory.CreateDirectory(Path.Combine(root, "config"));
        var cfg = Path.Combine(root, "config", "ru.renvitia.weatheroverhaul.cfg");
        // An existing config holding turbidity 6 and cloud parallax 0.7, with no DefaultsVersion
        // entry.
        File.WriteAllText(cfg, "[Puddles]\nTurbidity = 6\n\n[Sky]\nCloudParallax = 0.7\n");

        var host = StandInHost.Load(root);
        // On load the old value 6 is replaced by 0.3 and logged, 0.7 is kept, and DefaultsVersion
        // is stamped with the current version.
        Assert.Equal(0.3f, (float)Entry(host, "Puddles", "Turbidity").BoxedValue, 3);
        Assert.Equal(0.7f, (float)Entry(host, "Sky", "CloudParallax").BoxedValue, 3);
        Assert.Equal(ConfigDefaults.Version, Entry(host, "General", "DefaultsVersion").BoxedValue);
        Assert.True(Harness.Logged("[config] new defaults taken where the old ones stood: puddle turbidity 0.3"));

        // Setting 6 by hand after the migration and loading again keeps 6, with no migration
        // logged this time.
        Entry(host, "Puddles", "Turbidity").BoxedValue = 6f;
        host.Quit();
        host = StandInHost.Load(root);
        Assert.Equal(6f, (float)Entry(host, "Puddles", "Turbidity").BoxedValue, 3);
        Assert.False(Harness.Logged("[config] new defaults taken"));
    }
}
