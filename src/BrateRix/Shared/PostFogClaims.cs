/*
 * Counts the holders of each fog switch in a Hashtable stored in an AppDomain data slot, so any
 * code in the domain that reads the same slot name sees the same counts. Each key maps to an
 * object[] of the holder count and the switch state recorded by the first claim. Claim adds a
 * holder, Found reads the recorded state, and Release removes a holder. Release returns true once
 * the last holder has gone, so the caller can restore that state.
 */
using System;
using System.Collections;

namespace BrateRix.Shared
{
    /// <summary>Claims on fog switches shared across the app domain: the number of
    /// holders and the state the switch was found in.</summary>
    internal static class PostFogClaims
    {
        /// <summary>
        /// Only code that uses this exact slot name shares the table.
        /// </summary>
        private const string Slot = "ValheimPostFog.Claims.v1";

        private static Hashtable Table
        {
            get
            {
                Hashtable table = AppDomain.CurrentDomain.GetData(Slot) as Hashtable;
                if (table != null)
                {
                    return table;
                }
                table = new Hashtable();
                AppDomain.CurrentDomain.SetData(Slot, table);
                return table;
            }
        }

        private static object[] Entry(Hashtable table, object key, out int holders, out bool found)
        {
            holders = 0;
            found = false;
            object[] entry = table[key] as object[];
            // Entries of any other shape are treated as absent, and the next Claim overwrites
            // them.
            if (entry == null || entry.Length != 2 || !(entry[0] is int) || !(entry[1] is bool))
            {
                return null;
            }
            holders = (int)entry[0];
            found = (bool)entry[1];
            return entry;
        }

        /// <summary>Adds a holder; returns the state the first holder found.</summary>
        public static bool Claim(object key, bool found)
        {
            Hashtable table = Table;
            int holders;
            bool was;
            object[] entry = Entry(table, key, out holders, out was);
            if (entry != null)
            {
                entry[0] = holders + 1;
                return was;
            }
            // The first holder's state is recorded; later claims return it and ignore their own
            // found value.
            table[key] = new object[] { 1, found };
            return found;
        }

        public static bool Found(object key, bool fallback)
        {
            int holders;
            bool found;
            if (Entry(Table, key, out holders, out found) == null)
            {
                return fallback;
            }
            return found;
        }

        /// <summary>Drops a holder; true when it was the last one and the switch
        /// should get <paramref name="found"/> back.</summary>
        public static bool Release(object key, bool fallback, out bool found)
        {
            Hashtable table = Table;
            int holders;
            object[] entry = Entry(table, key, out holders, out found);
            if (entry == null)
            {
                // With no entry, the caller's fallback is handed back as the state to restore.
                found = fallback;
                return true;
            }
            if (holders > 1)
            {
                entry[0] = holders - 1;
                return false;
            }
            // The last holder removes the entry, so a later Claim records a fresh state.
            table.Remove(key);
            return true;
        }
    }
}
