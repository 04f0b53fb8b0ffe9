// Stand-in for the player at the game's menus and in a run: the host's game lines (save slots, screens,
// purchases, the blacksmith, runes, achievements, movement and the run's hits, death, victory and leaving).
using System;
using System.Globalization;
using UnityEngine;
using Kind = MilkshakeDev.UnityUtilities.Util.PlayerDataUtil.SaveFileKind;

namespace Host
{
    public static class GameActions
    {
        public static void Boot(string dir) => GameFlow.Boot(dir);

        /// <summary>Runs one game line and prints what happened; false when the line is not a game line.</summary>
        public static bool TryRun(string line, Action<string> print)
        {
            string[] a = (line ?? "").Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (a.Length == 0) return false;
            Func<string[], string> action = a[0] switch
            {
                "profile" => Profile,
                "title" => _ => { GameFlow.Title(); return "back to the save-slot screen"; },
                "screen" => Screen,
                "select" => Select,
                "fight" => Fight,
                "buy" => Buy,
                "craft" => Craft,
                "rune" => Rune,
                "achieve" => Achieve,
                "move" => Move,
                "hit" or "die" or "win" or "leave" => RunLine,
                _ => null
            };
            if (action == null) return false;
            try { print(action(a)); }
            catch (Exception e) { print($"error: {a[0]} failed: {e.Message}"); }
            return true;
        }

        static string Profile(string[] a)
        {
            if (a.Length < 2 || !int.TryParse(a[1], out int slot) || slot < 0 || slot > 3) return "refused: profile needs a slot 0..3";
            return GameFlow.SelectProfile(slot) ? $"profile {slot} created" : $"profile {slot} loaded";
        }

        static string Screen(string[] a)
        {
            string name = a.Length > 1 ? a[1].ToLowerInvariant() : "";
            if (name != "none" && Global.PlayerProfile == null) return "refused: no save slot picked";
            return GameScreens.Show(name) ? $"screen {name}" : $"refused: unknown screen '{name}' (maps, characters, skilltree, blacksmith, cathedral, titan, none)";
        }

        static string Select(string[] a)
        {
            if (Global.PlayerProfile == null) return "refused: no save slot picked";
            MapItem item = GameScreens.MapItems.Find(m => a.Length > 1 && string.Equals(m.MapId, a[1], StringComparison.OrdinalIgnoreCase));
            if (item == null) return $"refused: unknown map '{(a.Length > 1 ? a[1] : "")}'";
            item.OnSelectPressed();
            return GameScreens.Maps.LevelSelectionModule.SelectedMapItem == item ? $"selected {item.MapId}" : $"refused: {item.MapId} stays locked";
        }

        static string Fight(string[] a)
        {
            if (GameRun.Active) return "refused: a run is already on";
            MapSelectionSurvivorsScreenPanel panel = GameScreens.Maps;
            CharactersType character = CharactersType.Warden;
            GameModes mode = GameModes.Normal;
            int curse = 0;
            if (a.Length > 1 && !Enum.TryParse(a[1], true, out character)) return $"refused: unknown character '{a[1]}'";
            if (a.Length > 3 && !int.TryParse(a[3], out curse)) return $"refused: bad curse level '{a[3]}'";
            if (a.Length > 4 && !Enum.TryParse(a[4], true, out mode)) return $"refused: unknown mode '{a[4]}'";
            panel.Character = character;
            panel.WeaponId = a.Length > 2 ? a[2] : FirstOwnedWeapon(character);
            panel.Curse = curse;
            panel.Mode = mode;
            panel.OnFightPressed();
            if (GameRun.Active) return $"run started on {GameRun.MapId} ({character}, {panel.WeaponId}, curse {curse}, {mode})";
            return "refused: " + (panel.WhyNotFight() ?? "the fight did not start");
        }

        static string FirstOwnedWeapon(CharactersType character)
        {
            foreach (CharacterWeapons per in Global.WeaponCollection.WeaponsPerCharacter)
                if (per.CharacterId == character)
                    foreach (WeaponDefinition w in per.Definitions)
                        if (Global.PlayerProfile != null && Global.PlayerProfile.UnlockedWeapons.UnlockedWeaponIds.Contains(w.WeaponId)) return w.WeaponId;
            return "";
        }

        static string Buy(string[] a)
        {
            PlayerProfile profile = Global.PlayerProfile;
            if (profile == null) return "refused: no save slot picked";
            if (a.Length < 2 || !Enum.TryParse(a[1], true, out CharactersType character)) return $"refused: unknown character '{(a.Length > 1 ? a[1] : "")}'";
            if (profile.UnlockedCharacters.UnlockedCharacterIdsEnums.Contains(character)) return $"{character} already owned";
            GameScreens.Characters.CurrentlyInspectedCharacterId = character;
            GameScreens.Characters.OnSelectPressed();
            return profile.UnlockedCharacters.UnlockedCharacterIdsEnums.Contains(character) ? $"bought {character}" : $"refused: {character} was not sold";
        }

        static string Craft(string[] a)
        {
            PlayerProfile profile = Global.PlayerProfile;
            if (profile == null) return "refused: no save slot picked";
            CraftingScreenPanel blacksmith = GameScreens.Blacksmith;
            if (a.Length < 2 || !blacksmith.SelectWeapon(a[1])) return $"refused: unknown weapon '{(a.Length > 1 ? a[1] : "")}'";
            WeaponDefinition weapon = blacksmith.CurrentSelectedWeapon.Definition;
            int before = profile.WeaponsLevel.GetWeaponLevelByWeaponId(weapon.WeaponId);
            blacksmith.DoOnCraftPressed();
            int after = profile.WeaponsLevel.GetWeaponLevelByWeaponId(weapon.WeaponId);
            if (after > before) return before <= 0 ? $"crafted {weapon.WeaponId}" : $"upgraded {weapon.WeaponId} to level {after}";
            if (!weapon.AreRequirementsMet(profile)) return $"refused: {weapon.WeaponId} needs achievement {weapon.RequiredAchievementId}";
            return $"refused: the blacksmith did not work {weapon.WeaponId} (level {before})";
        }

        static string Rune(string[] a)
        {
            PlayerProfile profile = Global.PlayerProfile;
            if (profile == null) return "refused: no save slot picked";
            string id = a.Length > 1 ? a[1] : "";
            SkillTreePanelItem node = GameScreens.Nodes.Find(n => string.Equals(n.Node.Id, id, StringComparison.OrdinalIgnoreCase)
                || (n.Node is SkillTreeUnlockRuneSO r && string.Equals(r.RuneId, id, StringComparison.OrdinalIgnoreCase)));
            if (node == null) return $"refused: unknown rune or node '{id}'";
            node.Refresh();
            int before = node.Level;
            node.OnPurchasePressed();
            return node.Level > before ? $"bought {id} (node {node.Node.Id}, level {node.Level})" : $"refused: {id} was not bought";
        }

        static string Achieve(string[] a)
        {
            PlayerProfile profile = Global.PlayerProfile;
            if (profile == null) return "refused: no save slot picked";
            AchievementDefinitionSO definition = Global.AchievementCollection.GetAchievementById(a.Length > 1 ? a[1] : "");
            if (definition == null) return $"refused: unknown achievement '{(a.Length > 1 ? a[1] : "")}'";
            if (profile.AchievementProgression.IsDone(definition.Id)) return $"{definition.Id} already done";
            Global.AchievementCollection.CompleteSpecificAchievement(definition.Id, profile.AchievementProgression, profile.TrackableUnlocks);
            GameFlow.Save(profile, Kind.ACHIEVEMENTS, Kind.CoreProfileData);
            return profile.AchievementProgression.IsDone(definition.Id) ? $"achieved {definition.Id}" : $"refused: {definition.Id} was not completed";
        }

        static string Move(string[] a)
        {
            if (a.Length < 3 || !float.TryParse(a[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float x)
                || !float.TryParse(a[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float y))
                return "refused: move needs X Y";
            InputManager.Movement = new Vector2(x, y);
            return $"movement input ({x}, {y})";
        }

        static string RunLine(string[] a)
        {
            if (!GameRun.Active) return "refused: no run";
            HealthComponent health = GameRun.Player.Entity._health;
            switch (a[0])
            {
                case "hit":
                    if (a.Length < 2 || !float.TryParse(a[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float damage)) return "refused: hit needs N";
                    health.TakeDamage(damage);
                    return $"hit for {damage}, health {health.CurrentHealth}/{health.MaxHealth}" + (health.HasBeenKilled ? " (dead)" : "");
                case "die":
                    health.TakeDamage(health.CurrentHealth);
                    return "the player died";
                case "win":
                    if (health.HasBeenKilled) return "refused: the player is dead";
                    int level = 0;
                    if (a.Length > 1 && !int.TryParse(a[1], out level)) return $"refused: bad level '{a[1]}'";
                    string map = GameRun.MapId;
                    int curse = GameRun.Curse;
                    GameRun.Win(level);
                    return $"won on {map} curse {curse}";
                default:
                    GameRun.End();
                    return "left the run";
            }
        }
    }
}
