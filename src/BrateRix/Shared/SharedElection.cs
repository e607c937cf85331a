namespace BrateRix.Shared;

using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// An election among the copies of a library that several mods each carry: every copy offers its version and its install, and the newest offer's install runs, once in the process.
/// </summary>
internal sealed class SharedElection
{
    private readonly List<object[]> _offers;

    private SharedElection(List<object[]> offers)
    {
        _offers = offers;
    }

    /// <summary>The offers made for a slot, one list for the whole app domain.</summary>
    public static SharedElection Offers(string slot)
    {
        return new SharedElection(List(slot));
    }

    /// <summary>Offers a copy: its version, the mod that carries it and what installs it. Kept as {version, name, install}, in types every copy shares.</summary>
    public void Add(int version, object name, Action install)
    {
        lock (_offers)
        {
            _offers.Add(new object[] { version, name, install });
        }
    }

    /// <summary>Runs the newest offer's install, the first offered among equals; later calls, from any copy, do nothing.</summary>
    public static void Elect(string slot)
    {
        object[] winner = null;
        int count;
        // Locked on a type every copy shares, as SettingsRegistry does; the mark is set before the
        // install runs, so an install that fails is not tried again by the next copy.
        lock (typeof(AppDomain))
        {
            if (AppDomain.CurrentDomain.GetData(slot + ".elected") != null)
            {
                return;
            }

            List<object[]> offers = List(slot);
            lock (offers)
            {
                count = offers.Count;
                foreach (object[] offer in offers)
                {
                    if (offer.Length > 2 && offer[0] is int version && offer[2] is Action && (winner == null || version > (int)winner[0]))
                    {
                        winner = offer;
                    }
                }
            }

            if (winner == null)
            {
                return;
            }

            AppDomain.CurrentDomain.SetData(slot + ".elected", winner);
        }

        Debug.Log($"[Settings] {slot}: version {winner[0]} from {winner[1]} elected of {count} offered");
        ((Action)winner[2])();
    }

    private static List<object[]> List(string slot)
    {
        lock (typeof(AppDomain))
        {
            var offers = AppDomain.CurrentDomain.GetData(slot + ".offers") as List<object[]>;
            if (offers == null)
            {
                offers = [];
                AppDomain.CurrentDomain.SetData(slot + ".offers", offers);
            }

            return offers;
        }
    }
}
