namespace BrateRix.Shared;

/// <summary>One of a mod's settings as the preset tools see it: where it lives, its default and current value as text.</summary>
internal sealed class SettingRecord
{
    public string Section;
    public string Key;
    /// <summary>
    /// Changed compares the two texts ordinally, so the same value spelled another way counts as
    /// changed.
    /// </summary>
    public string DefaultText;
    public string ValueText;
    public bool Machine;
    public bool Hidden;

    /// <summary>Whether the value moved off its default.</summary>
    public bool Changed => ValueText != DefaultText;
}
