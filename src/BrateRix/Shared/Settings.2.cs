/*
 * Turns interface strings into English or Russian, searches every mod's settings by typed text,
 * and wires the settings window's parts together. SettingsText picks a language from a flag that
 * ReadLanguage sets by reflection on a type named Localization. While Russian is on, it records
 * each Russian string so English can map a label back. SettingSearch listens to the window's
 * search box, filters with Find, and builds grouped result buttons; clicking one runs a navigation
 * callback. SettingsParts.Attach creates the rows, details, pages, presets and search objects in
 * dependency order and installs the window's body, reset and navigation callbacks; Escape closes
 * one open layer per press.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace BrateRix.Shared;

/// <summary>Turns the typed words on every screen into the selected language.</summary>
internal static class SettingsText
{
	/// <summary>
	/// Filled only as the properties below are read while Russian is selected, so English can map
	/// back only labels that were already produced that way.
	/// </summary>
	private static readonly Dictionary<string, string> FromRussian = new Dictionary<string, string>();

	// The words of this window.
	public static string Search => T("Search settings…", "Поиск настроек…");

	public static string Presets => T("Presets", "Пресеты");

	public static string SaveToFile => T("Save to file…", "Сохранить в файл…");

	public static string LoadFromFile => T("Load from file…", "Загрузить из файла…");

	public static string PasteText => T("Paste from clipboard…", "Вставить из буфера…");

	public static string Import => T("Import", "Импорт");

	public static string Export => T("Export", "Экспорт");

	public static string Reset => T("Reset {0}", "Сбросить «{0}»");

	public static string ResetTab => T("Reset tab", "Сбросить вкладку");

	public static string Backdrop => T("Background", "Фон");

	public static string Scale => T("Scale", "Масштаб");

	public static string Auto => T("auto", "авто");

	public static string Default => T("Default", "Исходное");

	public static string Undo => T("Undo", "Отменить");

	public static string AsText => T("As text", "Текстом");

	public static string Changed => T("changed · default: {0}", "изменено · исходное: {0}");

	public static string Unchanged => T("default", "исходное");

	public static string On => T("on", "вкл.");

	public static string Off => T("off", "выкл.");

	public static string RestartMark => T("restart", "перезапуск");

	public static string Restart => T("takes effect after the game is restarted", "действует после перезапуска игры");

	public static string Idle => T("no effect while «{0}» is off", "не действует, пока выключено «{0}»");

	public static string Machine => T("machine setting: left out of presets unless asked", "настройка компьютера: в пресет не попадает, если не попросить");

	public static string NoResults => T("Nothing found", "Ничего не найдено");

	public static string PressKey => T("Press a key…", "Нажмите клавишу…");

	public static string WindowKey => T("Window key: {0}", "Клавиша окна: {0}");

	public static string None => T("None", "Нет");

	/// <summary>
	/// The argument order differs from the display order: {6} is shown after the x range {1}–{2},
	/// and {7} after the y range {4}–{5}.
	/// </summary>
	public static string CurveHelp => T(
		"x: {0} {1}–{2} by {6} · y: {3} {4}–{5} by {7} · drag points, double-click adds, right-click removes",
		"x: {0} {1}–{2} с шагом {6} · y: {3} {4}–{5} с шагом {7} · точки тянутся мышью, двойной щелчок добавляет, правый убирает");

	public static string ShowWeather => T("Show this weather now", "Показать эту погоду");

	public static string StopWeather => T("Stop showing", "Перестать показывать");

	public static string CopyFrom => T("Copy from…", "Взять из…");

	public static string Now => T("now", "сейчас");

	public static string WeatherOf => T("the game's weather", "погода игры");

	public static string ChangedOf => T("changed: {0} of {1}", "изменено: {0} из {1}");

	public static string IncludeMachine => T("Include machine settings", "Включить настройки компьютера");

	public static string ApplyMachine => T("apply them too", "применить и их");

	public static string SaveFile => T("Save file", "Сохранить файл");

	public static string CopyText => T("Copy as text", "Копировать текст");

	public static string FromFile => T("From file…", "Из файла…");

	public static string Paste => T("Paste", "Вставить");

	public static string Apply => T("Apply", "Применить");

	public static string Cancel => T("Cancel", "Отмена");

	public static string Name => T("Name", "Название");

	public static string Unknown => T("unknown, skipped", "неизвестно, пропущено");

	public static string Invalid => T("invalid, skipped", "неверно, пропущено");

	public static string NoChanges => T("This preset changes nothing.", "Этот пресет ничего не меняет.");

	public static string Saved => T("Saved to {0}", "Сохранено в {0}");

	public static string Copied => T("Copied to the clipboard", "Скопировано в буфер обмена");

	public static string MachineBlock => T("Machine settings in this preset", "Настройки компьютера в этом пресете");

	public static string Changes => T("{0} changes", "изменений: {0}");

	public static string OneChange => T("1 change", "1 изменение");

	public static string NoPresets => T("No presets yet: Save to file puts them in {0}", "Пресетов пока нет: «Сохранить в файл» кладёт их в {0}");

	public static string With => T("with {0} {1} → {2}", "с {0} {1} → {2}");

	public static string NotAValue => T("\"{0}\" is not a value of this setting; it stays {1}.", "«{0}» не подходит этой настройке; остаётся {1}.");

	/// <summary>Russian words for the settings shared by every mod.</summary>
	public static string Common(string id)
	{
		// Null means no translation, whether the language is English or the id is null or
		// unrecognised.
		if (!SettingsLanguage.Russian || id == null)
		{
			return null;
		}
		if (id == "title/General/SettingsWindowKey")
		{
			return "Клавиша окна настроек";
		}

		if (id == "description/General/SettingsWindowKey")
		{
			return "Клавиша, которая открывает и закрывает окно настроек всех модов: настройки мода по вкладкам, с поиском, отменой и пресетами.";
		}

		return id == "tab/General" ? "Общее" : null;
	}

	/// <summary>
	/// Every property calls this on each read, so a language change shows on the next read; in
	/// Russian mode each call also refreshes the reverse map used by English.
	/// </summary>
	private static string T(string english, string russian)
	{
		if (!SettingsLanguage.Russian)
		{
			return english;
		}
		FromRussian[russian] = english;
		return russian;
	}

	/// <summary>The English of a label on screen, so a preset keeps one language.</summary>
	public static string English(string label)
	{
		string English;
		// For example, once Backdrop has been read in Russian, English("Фон") returns
		// "Background"; unknown labels come back unchanged, and null stays null.
		return label != null && FromRussian.TryGetValue(label, out English) ? English : label;
	}

	/// <summary>Reads the game's selected language; true when it changed.</summary>
	public static bool ReadLanguage()
	{
		// Starts from the current flag, so a missing type or instance leaves the language
		// unchanged and the method returns false.
		var russian = SettingsLanguage.Russian;
		// Reflection failures of any kind are swallowed and keep the previous language.
		try
		{
			var valheim = Type.GetType("Localization, assembly_guiutils");
			var instance = valheim?.GetProperty("instance", System.Reflection.BindingFlags.Public
				| System.Reflection.BindingFlags.Static)?.GetValue(null);
			if (instance != null)
			{
				// Any result other than exactly "Russian", including a missing method or a null
				// return, selects English.
				russian = valheim.GetMethod("GetSelectedLanguage", Type.EmptyTypes)?.Invoke(instance, null)
					as string == "Russian";
			}
		}
		catch (Exception)
		{
		}

		var changed = russian != SettingsLanguage.Russian;
		SettingsLanguage.Russian = russian;
		return changed;
	}
}

/// <summary>
/// Finds every setting of every mod by the text typed, anywhere in its name, its key or its
/// description; capital and small letters are the same letters.
/// </summary>
internal sealed class SettingSearch
{
	// At most this many results are listed.
	private const int Most = 200;

	/// <summary>
	/// Rich-text colour tag that highlights the matched part of a result.
	/// </summary>
	private const string Lit = "<color=#ffc067>";

	/// <summary>
	/// Dimmer colour for the context shown after a name that does not itself match.
	/// </summary>
	private const string Dim = "<color=#a8936c>";

	private readonly WindowShell _w;

	/// <summary>
	/// Called with the mod and listed item when a result is clicked, to navigate there.
	/// </summary>
	private readonly Action<ModModel, SettingItem> _go;

	/// <summary>
	/// Created by Build on the first non-blank query; null until then.
	/// </summary>
	private RectTransform _panel;

	private RectTransform _list;

	private TextMeshProUGUI _none;

	public SettingSearch(WindowShell w, Action<ModModel, SettingItem> go)
	{
		_w = w;
		_go = go;
		// The listener is added only once the shell is built, because the search field is created
		// then. Closing the window erases the text, and the listener then hides the panel.
		w.Built += () => w.Search.onValueChanged.AddListener(Show);
		w.Closed += Close;
	}

	public bool IsOpen => _panel != null && _panel.gameObject.activeSelf;

	/// <summary>Puts the search away without erasing what was typed into it; reopening with
	/// the same text shows the same answer.</summary>
	public void Hide()
	{
		if (_panel != null)
		{
			_panel.gameObject.SetActive(false);
		}
		if (_w.SearchCount != null)
		{
			_w.SearchCount.text = "";
		}
		_w.SetSearching(false);
	}

	/// <summary>Erases the search box, which hides the results.</summary>
	public void Close()
	{
		if (_w.Search != null)
		{
			_w.Search.text = "";
		}
	}

	/// <summary>Every setting whose name, key or description holds the text typed.</summary>
	public static List<(ModModel, SettingItem)> Find(IEnumerable<ModModel> mods, string query)
	{
		// Returns the item's Listed entry, not the matching item, and skips duplicates, so items
		// that share one listed row appear once. Items marked Apart never match. A blank query
		// returns an empty list.
		var found = new List<(ModModel, SettingItem)>();
		var q = query.Trim();
		if (q.Length == 0)
		{
			return found;
		}
		foreach (var mod in mods)
		{
			foreach (var item in mod.Items)
			{
				if (!item.Apart
					&& (Has(item.Title, q) || Has(item.Key, q) || Has(item.Description, q))
					&& !found.Contains((mod, item.Listed)))
				{
					found.Add((mod, item.Listed));
				}
			}
		}
		return found;
	}

	private static bool Has(string s, string q)
	{
		// Case-insensitive ordinal substring test; a null field never matches.
		return s != null && s.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0;
	}

	private void Show(string query)
	{
		// Blank text hides the panel but keeps it built for reuse.
		if (string.IsNullOrWhiteSpace(query))
		{
			Hide();
			return;
		}
		if (_panel == null)
		{
			Build();
		}
		_panel.gameObject.SetActive(true);
		_panel.SetAsLastSibling();
		_w.SetSearching(true);
		// Rebuilds the mods first if any is stale, so the results reflect the current models.
		if (_w.Host.Mods.Any(m => m.Stale))
		{
			_w.Host.Rebuild();
		}
		WindowShell.Clear(_list);
		var q = query.Trim();
		var found = Find(_w.Host.Mods, q);
		// For example, 250 matches show "200+" while only the first 200 are listed; exactly 200
		// shows "200".
		_w.SearchCount.text = found.Count > Most ? Most + "+" : found.Count.ToString();
		_none.gameObject.SetActive(found.Count == 0);
		// Groups by mod and tab title, falling back to the section. GroupBy keeps the order in
		// which each key first appears, so results stay in mod order.
		foreach (var group in found.Take(Most)
			.GroupBy(f => (f.Item1, f.Item2.Tab?.Title ?? f.Item2.Section)))
		{
			SettingRows.Header(_list, group.Key.Item1.Name + " › " + group.Key.Item2);
			foreach (var (mod, item) in group)
			{
				Result(mod, item, q);
			}
		}
	}

	private void Result(ModModel mod, SettingItem item, string q)
	{
		// The white image is only the button's target graphic; its visible colour comes from the
		// tint colours set below.
		var button = Theme.Image(_list, "Result " + item.Section + "/" + item.Key, Color.white);
		button.raycastTarget = true;
		Theme.Size(button, -1, 34);
		var b = button.gameObject.AddComponent<Button>();
		b.targetGraphic = button;
		// Clear until pointed at, then the selection shade at double alpha.
		var colors = b.colors;
		colors.normalColor = Color.clear;
		// Colour multiplication is per channel, so only alpha doubles, and Unity clamps it at 1.
		colors.selectedColor = colors.pressedColor = colors.highlightedColor = Theme.Selected * new Color(1, 1, 1, 2);
		colors.fadeDuration = 0.05f;
		b.colors = colors;
		b.onClick.AddListener(() =>
		{
			// Clearing the search first hides the results panel before the window navigates away.
			Close();
			_go(mod, item);
		});
		var text = Theme.Text(button.transform, "", 18, Theme.Label, false, TextAlignmentOptions.Left);
		Theme.Place(text.rectTransform, 0, 0, 1, 1, 14, 0, 8, 0);
		text.richText = true;
		// A pair title takes precedence, then the title, then the key.
		var name = item.PairTitle ?? item.Title ?? item.Key;
		var line = Mark(name, q);
		// When the name does not hold the query, the line shows where it matched:
		// around it in the description, else in the key.
		if (!Has(name, q))
		{
			// Description matches take priority over key matches; if neither holds the query, the
			// name is shown alone.
			var why = Has(item.Description, q) ? Around(item.Description, q)
				: Has(item.Key, q) ? Mark(item.Key, q) : null;
			if (why != null)
			{
				line += Dim + " · </color><size=85%>" + Dim + why + "</color></size>";
			}
		}
		text.text = line;
	}

	/// <summary>The text with the first occurrence of the query highlighted.</summary>
	private static string Mark(string s, string q)
	{
		// Only the first occurrence is wrapped. The matched text keeps its own casing, e.g.
		// Mark("Fog Density", "den") gives "Fog " + highlight("Den") + "sity".
		var at = s.IndexOf(q, StringComparison.OrdinalIgnoreCase);
		return at < 0
			? s
			: s.Substring(0, at) + Lit + s.Substring(at, q.Length) + "</color>" + s.Substring(at + q.Length);
	}

	/// <summary>A snippet of the text around the query, highlighted.</summary>
	private static string Around(string s, string q)
	{
		// Callers pass a text known to contain the query. The window runs from 30 characters
		// before the match to 60 after its end.
		var at = s.IndexOf(q, StringComparison.OrdinalIgnoreCase);
		var end = Math.Min(s.Length, at + q.Length + 60);
		// Example: a 200-character text with a 4-character match at 100 is cut from 70 to 164, and
		// ellipses are added at both ends. Newlines become spaces so the snippet stays on one
		// line.
		string cut = s.Substring(Math.Max(0, at - 30), end - Math.Max(0, at - 30)).Replace('\n', ' ');
		return (at > 30 ? "…" : "") + Mark(cut, q) + (end < s.Length ? "…" : "");
	}

	private void Build()
	{
		// Fills the window body and catches clicks, so the rows beneath cannot be used while
		// results show.
		var panel = Theme.Image(_w.Body, "Search results", Theme.Hex(0x170F08));
		panel.raycastTarget = true;
		Theme.Frame(panel, Theme.Bronze);
		_panel = panel.rectTransform;
		Theme.Fill(_panel);

		var area = Theme.Fill(Theme.Rect(_panel, "List"), 8);
		_list = Theme.Scroll(area, out _);
		// Shown by Show only when nothing matched.
		_none = Theme.Text(_panel, SettingsText.NoResults, 16, Theme.Muted, false, TextAlignmentOptions.Center);
		Theme.Fill(_none.rectTransform, 20);
	}
}

/// <summary>The parts of the settings window, wired together.</summary>
internal static class SettingsParts
{
	/// <summary>
	/// Shared by the window's callbacks; all stay null until Attach runs.
	/// </summary>
	public static SettingRows Rows;

	public static DetailPanel Details;

	public static SettingSearch Search;

	public static PagePanel Pages;

	public static PresetDialogs Presets;

	/// <summary>Wires the controls once the window's shell exists.</summary>
	public static void Attach(WindowShell w)
	{
		// Created in dependency order: Pages needs Rows, and Presets needs Pages.
		Rows = new SettingRows(w);
		Details = new DetailPanel(w);
		Rows.Selected += Details.Show;
		Rows.Refused += Details.Refuse;
		// Returns false for kinds other than curves and colours.
		Details.DrawEditor = (item, area) => item.Kind == SettingKind.Curve
			? CurveEditor.Edit(w, Details, item, area)
			: item.Kind == SettingKind.Color && ColorWheel.Edit(w, Details, item, area);
		// Any change refreshes the detail panel.
		Rows.Changed += _ => Details.Refresh();
		Pages = new PagePanel(w, Rows);
		Presets = new PresetDialogs(w, Pages);
		// Switching tabs closes an open search and any page copy panel before the body is rebuilt.
		w.ShowBody = tab =>
		{
			if (Search != null && Search.IsOpen)
			{
				Search.Close();
			}
			Pages.CloseCopy();
			// Pages, and tabs with curves or colours, get the split view.
			w.Split(tab.Page != null || (tab.Settings != null
				&& tab.Settings.Items.Any(i => i.Kind == SettingKind.Curve || i.Kind == SettingKind.Color)));
			if (tab.Page is PageModel page)
			{
				Pages.Show(page);
			}
			else if (tab.Settings != null)
			{
				Rows.Build(tab.Settings, w.ListArea, null);
			}
		};
		// Navigation switches to the mod's first tab if another mod is shown. A setting on a page
		// opens that page, then its tab. Otherwise the settings tab with the item's tab name is
		// chosen. If no tab matches, nothing is revealed.
		Search = new SettingSearch(w, (mod, item) =>
		{
			if (w.Mod?.Guid != mod.Guid)
			{
				w.ShowMod(mod, 0);
			}
			var page = Pages.TabOf(item, out var id);
			if (page >= 0)
			{
				Pages.Go(id);
				if (page != w.TabIndex)
				{
					w.ShowTab(page);
				}
				Rows.Reveal(item);
				return;
			}
			var tab = w.Tabs.FindIndex(t => t.Settings != null && t.Settings.Name == item.Tab?.Name);
			if (tab < 0)
			{
				return;
			}
			if (tab != w.TabIndex)
			{
				w.ShowTab(tab);
			}
			Rows.Reveal(item);
		});
		w.ResetTab = () =>
		{
			if (w.Tab?.Page != null)
			{
				Pages.ResetPage();
				return;
			}
			var tab = w.Tab?.Settings;
			if (tab == null)
			{
				return;
			}
			// Machine settings stay as they are; the reset is written as one batch.
			var line = w.Host.Writer;
			// End runs in finally, so the batch is always closed even if a Set throws.
			line.Begin(w.Mod.Config);
			try
			{
				// Only changed, non-machine items are written back, each as its default text.
				foreach (var item in tab.Items.Where(i => i.Changed && !i.Machine))
				{
					line.Set(item.Entry, item.DefaultText);
				}
			}
			finally
			{
				line.End();
			}
		};
	}

	/// <summary>True while a key is being captured, or was taken this frame.</summary>
	public static bool Capturing => KeyCapture.Active != null || KeyCapture.TakenFrame == Time.frameCount;

	/// <summary>
	/// Handles one layer per press, in this priority: key capture, preset dialogs, search, page
	/// copy. False means nothing was open, leaving Escape to the caller.
	/// </summary>
	public static bool Escape(WindowShell w)
	{
		if (KeyCapture.Cancel())
		{
			return true;
		}
		if (Presets != null && Presets.IsOpen)
		{
			Presets.Close();
			return true;
		}
		if (Search != null && Search.IsOpen)
		{
			Search.Close();
			return true;
		}
		if (Pages != null && Pages.CopyOpen)
		{
			Pages.CloseCopy();
			return true;
		}
		return false;
	}

	/// <summary>Return is passed to the preset dialogs.</summary>
	public static bool Enter(WindowShell w)
	{
		// False when no preset dialogs exist or they do not take the key.
		return Presets != null && Presets.Enter();
	}

	/// <summary>Rebuilds the mods and shows the same mod, tab and setting again.</summary>
	public static void Refresh(WindowShell w)
	{
		// Mod, tab and current row are captured before Rebuild because Rebuild replaces the mod
		// models. If the mod is no longer present, ShowMod receives null.
		var guid = w.Mod.Guid;
		var tab = w.TabIndex;
		var cursor = Rows.Current;
		w.Host.Rebuild();
		w.ShowMod(w.Host.Mods.FirstOrDefault(m => m.Guid == guid), tab);
		if (cursor != null)
		{
			Rows.Reveal(cursor);
		}
	}
}
