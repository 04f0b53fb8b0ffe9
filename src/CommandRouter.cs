/*
 * Turns one request line into one reply string for the loopback bridge. The first space-separated
 * token is the command, matched case-insensitively. Every later token of the form key=value is
 * percent-decoded into a dictionary whose keys ignore case, and the switch passes those arguments
 * to GameState, EndgameChecks or Traps. Each reply begins with OK or ERR, and JSON bodies are
 * percent-escaped so that a reply never contains a space or a line break.
 */
using System;
using Il2CppInterop.Runtime;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace SoulstoneAP;

// Line protocol on the loopback socket. Key metadata is carried in KEY=value pairs
// so requests and replies stay trivial for both ends.
//
//   PING
//   STATE
//   GRANT item=<item name>
//   EFFECT name=<effect name>
internal static class CommandRouter
{
    public static string Handle(string line)
    {
        // This check comes before splitting because a trimmed, non-blank line always yields at
        // least one token, so parts[0] below cannot be out of range.
        if (string.IsNullOrWhiteSpace(line)) return "ERR empty request";

        var parts = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Invariant upper-casing lets "ping" and "Ping" reach the PING case.
        var cmd = parts[0].ToUpperInvariant();

        var kv = new System.Collections.Generic.Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        for (int i = 1; i < parts.Length; i++)
        {
            int eq = parts[i].IndexOf('=');
            // Tokens with no '=' or with an empty key, such as "flag" or "=x", are ignored rather
            // than rejected.
            if (eq <= 0) continue;
            var key = parts[i].Substring(0, eq);
            // Values are percent-decoded because tokens are split on spaces, so name=Big%20Sword
            // arrives as "Big Sword". A repeated key keeps its last value.
            var value = Uri.UnescapeDataString(parts[i].Substring(eq + 1));
            kv[key] = value;
        }

        switch (cmd)
        {
            case "PING":
                return "OK pong";

            case "STATE":
                // Escaping keeps the whole JSON body as one token on the reply line.
                return "OK " + Uri.EscapeDataString(GameState.SnapshotJson());

            case "CATALOG":
                return "OK " + Uri.EscapeDataString(GameState.CatalogJson());

            case "GRANT":
                if (!kv.TryGetValue("item", out var item)) return "ERR missing item";
                return GameState.Grant(item);

            case "ENDGAME":
                if (!kv.TryGetValue("spec", out var espec)) return "ERR missing spec";
                return EndgameChecks.LoadJson(espec);

            case "CHECKS":
                return "OK " + Uri.EscapeDataString(EndgameChecks.Diagnose(GameState.Snapshot()));

            case "INJECT":
                // A probe: route the next run through a specific event without typing a
                // seed. clear=1 removes it.
                if (kv.TryGetValue("clear", out var clr) && clr != "0")
                    return EndgameChecks.ClearInjected();
                // This point is reached when clear is absent or equal to "0". Map and an integer
                // curse tier are then required, while weapon and character stay null when they are
                // not given.
                if (!kv.TryGetValue("map", out var imap)) return "ERR missing map";
                if (!kv.TryGetValue("curse", out var icurse) || !int.TryParse(icurse, out var itier))
                    return "ERR missing or bad curse";
                kv.TryGetValue("weapon", out var iweapon);
                kv.TryGetValue("character", out var ichar);
                return "OK " + Uri.EscapeDataString(EndgameChecks.Inject(GameState.Snapshot(), imap, itier, iweapon, ichar));

            case "MATERIALS":
                // Testing hook: adds materials, 100 unless n says otherwise.
                kv.TryGetValue("item", out var miid);
                int mn = 100;
                // n is parsed with the invariant culture, and a missing or unparsable n keeps 100:
                // n=abc adds 100, n=5 adds 5. The item stays null when it is not given.
                if (kv.TryGetValue("n", out var mns) &&
                    int.TryParse(mns, System.Globalization.NumberStyles.Integer,
                        System.Globalization.CultureInfo.InvariantCulture, out var mnp)) mn = mnp;
                return GameState.AddMaterials(miid, mn);

            case "PRESTIGE":
                return GameState.PrestigeDump();

            case "MAPRESET":
                // Testing hook.
                kv.TryGetValue("map", out var rmap);
                return GameState.ResetMaps(rmap);

            case "MAPFULL":
                // Testing hook.
                kv.TryGetValue("map", out var fmap);
                return GameState.CompleteMaps(fmap);

            case "MATCHES":
                // Probe: which event IDs would verify right now, without injecting
                // anything.
                int mCount = 12;
                // Without a count key, MatchDump receives 12.
                if (kv.TryGetValue("count", out var mcs)) int.TryParse(mcs, out mCount);
                return "OK " + Uri.EscapeDataString(EndgameChecks.MatchDump(GameState.Snapshot(), mCount));

            case "SIM":
                // Probe: simulate a map completion against the current save snapshot.
                if (!kv.TryGetValue("map", out var smap)) return "ERR missing map";
                if (!kv.TryGetValue("curse", out var scurse) || !int.TryParse(scurse, out var stier))
                    return "ERR missing or bad curse";
                kv.TryGetValue("weapon", out var sweapon);
                return "OK " + Uri.EscapeDataString(EndgameChecks.Simulate(GameState.Snapshot(), smap, stier, sweapon));

            case "EFFECT":
                if (!kv.TryGetValue("name", out var name)) return "ERR missing name";
                // Traps need the live player object, so no effect is attempted outside a run.
                if (!PlayerRefs.TryGet(out var player)) return "ERR no run active - start a run first";
                return Traps.Apply(name, player);

            default:
                // The reply echoes the upper-cased command, so "foo" comes back as FOO.
                return "ERR unknown command " + cmd;
        }
    }
}
