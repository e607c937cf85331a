namespace BrateRix.Shared;

/// <summary>
/// The window's own tags on a setting: its header, whether the host decides it, what it needs and follows, and whether it needs a restart.
/// </summary>
internal sealed class SettingTags
{
    /// <summary>The header the setting lists under.</summary>
    public string Group;

    /// <summary>True for a setting the world's host alone decides and everyone inherits.</summary>
    public bool Machine;

    /// <summary>What the setting needs to take effect.</summary>
    public string Needs;

    /// <summary>The switch whose position the setting follows.</summary>
    public string Switch;

    /// <summary>True for a setting whose change needs a restart.</summary>
    public bool Restart;

    /// <summary>The range's least value where the mod's own menu chooses for the setting, none elsewhere.</summary>
    public string Auto;
}
