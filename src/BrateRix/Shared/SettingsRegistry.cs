namespace BrateRix.Shared;

using System;
using System.Collections.Generic;
using BepInEx.Configuration;

/// <summary>
/// The table of mods offering settings, shared by every copy of the engine through the app domain.
/// </summary>
internal static class SettingsRegistry
{
    /// <summary>The newest contract version of a registered shape this copy reads.</summary>
    public const int Contract = 3;

    public const string Slot = "BrateRix.Shared.SettingsWindow";

    /// <summary>The contract's own shape, growing by append.</summary>
    private const int Length = 9;

    public const int GuidAt = 1;
    public const int NameAt = 2;
    public const int VersionAt = 3;
    public const int ConfigAt = 4;
    public const int TabsAt = 5;
    public const int PagesAt = 6;
    public const int BindAt = 7;
    public const int MachineAt = 8;
    public const int WordsAt = 9;
    public const int DefaultsAt = 10;
    public const int ColorsAt = 11;
    public const int PlaceAt = 12;
    public const int MotifAt = 13;

    /// <summary>The registered shapes, one list for the whole app domain.</summary>
    private static List<object[]> All()
    {
        // Locked on a type every copy of the engine shares, since each copy's own statics are
        // separate.
        lock (typeof(AppDomain))
        {
            var all = AppDomain.CurrentDomain.GetData("BrateRix.Shared.SettingsWindow.mods") as List<object[]>;
            if (all == null)
            {
                all = [];
                AppDomain.CurrentDomain.SetData("BrateRix.Shared.SettingsWindow.mods", all);
            }

            return all;
        }
    }

    /// <summary>Registers a mod's shape, replacing an earlier one with the same guid.</summary>
    public static void Register(object[] mod)
    {
        List<object[]> all = All();
        lock (all)
        {
            // Matched by guid; a shape without one compares as null.
            int old = all.FindIndex(m => m.Length > GuidAt && Equals(m[GuidAt], mod.Length > GuidAt ? mod[GuidAt] : null));
            if (old >= 0)
            {
                all[old] = mod;
            }
            else
            {
                all.Add(mod);
            }
        }
    }

    /// <summary>The registered mods whose shape this copy understands.</summary>
    public static List<object[]> Mods()
    {
        List<object[]> all = All();
        lock (all)
        {
            // A copy taken under the lock, so callers iterate it without holding it.
            return all.FindAll(m => Understands(m, Contract));
        }
    }

    /// <summary>Whether a registered shape is long enough, of a contract version from 1 up to the given one, and has a guid.</summary>
    internal static bool Understands(object[] m, int own)
    {
        // Entry 0 is the shape's contract version: newer shapes than this copy reads are left out.
        return m != null && m.Length >= Length && m[0] is int version && version >= 1 && version <= own && m[GuidAt] is string;
    }
}
