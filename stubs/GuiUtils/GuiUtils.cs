// Stand-in for the game's GUI helpers (GuiScaler, Localization in assembly_guiutils), for building and running
// WeatherOverhaul off the game: the canvas scale the game's GUI uses, and the language the player picked.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

// Scales its canvas to the screen against 1920×1080, times the game's GUI scale.
public class GuiScaler : MonoBehaviour
{
    private static float s_scale = 1f;
    private static readonly List<GuiScaler> s_scalers = new List<GuiScaler>();

    private CanvasScaler m_canvasScaler;
    private int m_width, m_height;

    public static void SetScale(float scale)
    {
        s_scale = scale;
        foreach (GuiScaler s in s_scalers) s.UpdateScale();
    }

    private void Awake()
    {
        m_canvasScaler = GetComponent<CanvasScaler>();
        s_scalers.Add(this);
        UpdateScale();
    }

    private void OnDestroy()
    {
        s_scalers.Remove(this);
    }

    private void Update()
    {
        if (Screen.width != m_width || Screen.height != m_height) UpdateScale();
    }

    private void UpdateScale()
    {
        m_width = Screen.width;
        m_height = Screen.height;
        if (m_canvasScaler != null) m_canvasScaler.scaleFactor = Mathf.Min(m_width / 1920f, m_height / 1080f) * s_scale;
    }
}

// The player's language; a host picks it with SetLanguage ("English", "Russian", ...).
public class Localization
{
    private static Localization s_instance;
    public static Localization instance => s_instance ??= new Localization();

    private string m_language = "English";

    public string GetSelectedLanguage() => m_language;

    public void SetLanguage(string language) => m_language = string.IsNullOrEmpty(language) ? "English" : language;
}
