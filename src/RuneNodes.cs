/*
 * Builds, once, a list of the skill-tree nodes that unlock runes, read from
 * Global.SkillTreeCollectionBundle and kept to one node per rune id. It then answers lookups by id
 * hash and reports which runes a save owns. All is the only builder: ForHash and Owned go through
 * its cache, while FindNode queries the bundle directly on each call. A missing bundle marks the
 * build as failed, so later calls return a fresh empty list without retrying.
 */
using System.Collections.Generic;
using Il2CppInterop.Runtime;
using UnityEngine;

namespace SoulstoneAP;

// The skill-tree node behind each rune-unlock location.
internal sealed class RuneNode
{
    public string RuneId;
    public string NodeId;
    /// <summary>
    /// ForHash matches on this key, and Owned uses it to look the node up in the save's skill tree.
    /// </summary>
    public int IdHash;
    public string Character;
    /// <summary>
    /// Null when the icon could not be read.
    /// </summary>
    public Sprite Icon;
}

internal static class RuneNodes
{
    /// <summary>
    /// Null until the first build finishes; after that, every caller gets this same list instance.
    /// </summary>
    private static List<RuneNode> _all;
    private static bool _failed;

    public static List<RuneNode> All()
    {
        if (_all != null) return _all;
        if (_failed) return new List<RuneNode>();

        var found = new List<RuneNode>();
        try
        {
            var bundle = Global.SkillTreeCollectionBundle;
            if (bundle == null) { _failed = true; return found; }

            var enumerator = bundle._skillTreeUnlockRuneNodes.GetEnumerator();
            while (enumerator.MoveNext())
            {
                var asset = enumerator.Current;
                if (asset == null) continue;
                // TryCast yields null for assets of another type, which are skipped.
                var rune = asset.TryCast<SkillTreeUnlockRuneSO>();
                if (rune == null) continue;

                var runeId = rune.RuneId;
                if (string.IsNullOrEmpty(runeId)) continue;
                // The first node seen for a rune id wins, and later ones that differ only in
                // letter case are dropped as well.
                if (found.Exists(existing =>
                    string.Equals(existing.RuneId, runeId, System.StringComparison.OrdinalIgnoreCase)))
                    continue;

                found.Add(new RuneNode
                {
                    RuneId = runeId,
                    NodeId = asset.Id ?? "",
                    IdHash = asset.IdHash,
                    Character = asset.CharactersType.ToString(),
                    Icon = SafeIcon(rune)
                });
            }
            Plugin.Logger?.LogInfo($"RuneNodes: {found.Count} rune-unlock nodes found");
        }
        catch (System.Exception ex)
        {
            _failed = true;
            Plugin.Logger?.LogWarning("RuneNodes: could not enumerate the skill tree: " + ex.Message);
        }
        // After an exception, the nodes read so far are still cached here, and because _all is
        // checked first, _failed no longer matters.
        _all = found;
        return _all;
    }

    private static Sprite SafeIcon(SkillTreeUnlockRuneSO rune)
    {
        try { return rune.GetSkillIcon(); } catch { return null; }
    }

    // Resolves the skill-tree item a rune id belongs to, or null when there is none.
    public static SkillTreeItemSO FindNode(string runeId)
    {
        if (string.IsNullOrEmpty(runeId)) return null;
        try
        {
            var bundle = Global.SkillTreeCollectionBundle;
            if (bundle == null) return null;
            // Only the item out value is used, and a false return gives null.
            return bundle.TryGetSkillTreeItemByRuneId(runeId, out var item, out _) ? item : null;
        }
        catch (System.Exception ex)
        {
            Plugin.Logger?.LogWarning($"RuneNodes: lookup failed for '{runeId}': {ex.Message}");
            return null;
        }
    }

    public static RuneNode ForHash(int hash)
    {
        foreach (var node in All())
        {
            if (node.IdHash == hash) return node;
        }
        return null;
    }

    // Rune ids whose node level is above zero in this save.
    public static List<string> Owned(PlayerProfile profile)
    {
        var owned = new List<string>();
        if (profile == null) return owned;
        foreach (var node in All())
        {
            try
            {
                // A node missing from the save counts as not owned, and a read error for one node
                // is logged at debug level without stopping the others.
                if (!profile.SkillTree.TryGetSkillTreeItem(node.IdHash, out var level, out _)) continue;
                if (level > 0) owned.Add(node.RuneId);
            }
            catch (System.Exception ex)
            {
                Plugin.Logger?.LogDebug("RuneNodes: could not read node " + node.NodeId + ": " + ex.Message);
            }
        }
        return owned;
    }
}
