/*
 * Turns one typed line into player actions. The line is split into words, and the first word plus
 * the word count choose a case in Run. Most cases act on the player, camera, input, config or
 * network, then advance the game by one frame of FrameTime. A line that matches no case, or whose
 * numbers or names fail to parse, prints Usage instead. The player, plug-in, output writer and
 * Messages list are shared with ExampleWorld's constructor half, and status empties Messages after
 * printing them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Terraform.Patches;
using UnityEngine;

namespace Terraform.Example
{
    // The player's inputs, one a line.
    public sealed partial class ExampleWorld
    {
        /// <summary>
        /// Printed whenever Run returns false or parsing throws one of the exceptions that Execute
        /// catches.
        /// </summary>
        public const string Usage = "usage: aim X Y Z | goto X Y Z | equip pickaxe|hoe|bucket | attack | attack2 | hoe raise|level|smooth|paved|dirt | key K [shift|ctrl|alt] | config Section.Key VALUE | wait S | save | reload | status";

        /// <summary>
        /// HoeOps and HoePieces are parallel arrays: the index of the typed word picks the prefab,
        /// so "level" (index 1) places "mud_road" and "dirt" (index 4) places "path". Both arrays
        /// must keep the same order and length.
        /// </summary>
        private static readonly string[] HoeOps = { "raise", "level", "smooth", "paved", "dirt" };
        private static readonly string[] HoePieces = { "raise", "mud_road", "smooth", "paved_road", "path" };

        public void Execute(string line)
        {
            // RemoveEmptyEntries makes repeated spaces harmless, and a blank line gives zero
            // words, which returns quietly without printing Usage.
            string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return;
            try
            {
                // Run returns false when no case and guard match, for example "aim 1 2", which has
                // only three words.
                if (!Run(words)) _output.WriteLine(Usage);
            }
            catch (Exception e) when (e is FormatException || e is KeyNotFoundException || e is InvalidCastException)
            {
                // A FormatException comes from float.Parse, as in "wait soon", and a
                // KeyNotFoundException comes from lookups such as Prefab with an unknown name. Any
                // other exception type propagates to the caller.
                _output.WriteLine(Usage);
            }
        }

        private bool Run(string[] w)
        {
            switch (w[0])
            {
                // Each case carries a word-count guard, so a known verb with the wrong number of
                // words falls through to return false.
                case "aim" when w.Length == 4:
                    Aim(ReadVector(w));
                    return true;
                case "goto" when w.Length == 4:
                    // The position is set directly, and the following frame lets the game react to
                    // the move.
                    Player.transform.position = ReadVector(w);
                    PlayerLoop.RunFrame(FrameTime);
                    return true;
                case "equip" when w.Length == 2:
                    return Equip(w[1]);
                case "attack" when w.Length == 1:
                // Both verbs share one body, and the second argument is true only for "attack2".
                case "attack2" when w.Length == 1:
                    Player.StartAttack(null, w[0] == "attack2");
                    PlayerLoop.RunFrame(FrameTime);
                    return true;
                case "hoe" when w.Length == 2 && HoeOps.Contains(w[1]):
                    Player.SetSelectedPiece(Prefab(HoePieces[Array.IndexOf(HoeOps, w[1])]));
                    Player.PlacePiece();
                    // The selection is cleared before the frame runs, so the frame sees no
                    // selected piece.
                    Player.SetSelectedPiece(null);
                    PlayerLoop.RunFrame(FrameTime);
                    return true;
                // Case is ignored, so "key e" parses as KeyCode.E.
                case "key" when w.Length >= 2 && Enum.TryParse(w[1], true, out KeyCode key):
                    for (int i = 2; i < w.Length; i++)
                    {
                        // Modifiers are read as "Left" plus the word, so "shift" gives LeftShift,
                        // "ctrl" becomes LeftControl and "alt" gives LeftAlt. They are pressed
                        // before the main key. A word that names no KeyCode makes the line fail.
                        if (!Enum.TryParse("Left" + (w[i] == "ctrl" ? "Control" : w[i]), true, out KeyCode modifier)) return false;
                        Input.PressKey(modifier);
                    }
                    Input.PressKey(key);
                    PlayerLoop.RunFrame(FrameTime);
                    return true;
                case "config" when w.Length == 3 && w[1].Contains('.'):
                    // The text is split at the first dot: "Debug.DebugMode" gives section "Debug"
                    // and key "DebugMode", and any later dots stay in the key.
                    int dot = w[1].IndexOf('.');
                    Plugin.Config[w[1].Substring(0, dot), w[1].Substring(dot + 1)].SetSerializedValue(w[2]);
                    return true;
                case "wait" when w.Length == 2:
                    // The invariant culture makes "0.5" parse the same under any system locale.
                    Wait(float.Parse(w[1], CultureInfo.InvariantCulture));
                    return true;
                case "save" when w.Length == 1:
                    ZNet.instance.Save();
                    return true;
                case "reload" when w.Length == 1:
                    ReloadZones();
                    // Three seconds is 60 frames of FrameTime, which gives the reloaded zones time
                    // to bring their instances back.
                    Wait(3f);
                    return true;
                case "status" when w.Length == 1:
                    PrintStatus();
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Reads words 1 to 3 as x, y and z. Text that is not a number throws FormatException,
        /// which Execute turns into Usage.
        /// </summary>
        private static Vector3 ReadVector(string[] w) => new Vector3(
            float.Parse(w[1], CultureInfo.InvariantCulture), float.Parse(w[2], CultureInfo.InvariantCulture), float.Parse(w[3], CultureInfo.InvariantCulture));

        // The game camera looks at the point from just behind and above the player; the player looks there too.
        public void Aim(Vector3 target)
        {
            Vector3 eye = Player.m_eye.position;
            // This is the unit vector from the eye to the target, and the camera rotation is built
            // from the same vector.
            Player.m_lookDir = (target - eye).normalized;
            GameCamera.instance.transform.rotation = Quaternion.LookRotation(Player.m_lookDir);
            PlayerLoop.RunFrame(FrameTime);
        }

        private bool Equip(string what)
        {
            // Only these three words map to prefab names, and any other word returns false so that
            // Usage is printed.
            string name = what == "pickaxe" ? "PickaxeAntler" : what == "hoe" ? "Hoe" : what == "bucket" ? WaterBucket.ItemName : null;
            if (name == null) return false;
            Inventory inventory = Player.GetInventory();
            ItemDrop.ItemData item = inventory.GetAllItems().FirstOrDefault(i => i.m_dropPrefab != null && i.m_dropPrefab.name == name);
            // Only a missing bucket is crafted. If no recipe matches or the craft fails, the
            // command still counts as handled, but nothing is equipped and no frame runs.
            if (item == null && what == "bucket")
            {
                Recipe recipe = ObjectDB.instance.m_recipes.FirstOrDefault(r => r.m_item != null && r.m_item.name == name);
                if (recipe == null || !Player.Craft(recipe)) return true;
                // First expects the successful craft to have put the item in the inventory, and it
                // throws otherwise.
                item = inventory.GetAllItems().First(i => i.m_dropPrefab != null && i.m_dropPrefab.name == name);
            }
            // A missing pickaxe or hoe is not an error: nothing is equipped, but the frame still
            // runs.
            if (item != null) Player.EquipItem(item);
            PlayerLoop.RunFrame(FrameTime);
            return true;
        }

        private void PrintStatus()
        {
            Vector3 p = Player.transform.position;
            _output.WriteLine($"player at ({p.x:F2}, {p.y:F2}, {p.z:F2}) liquid={Player.GetLiquidLevel():F2} wet={Player.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectWet)}");
            _output.WriteLine($"  ground={ZoneSystem.instance.GetGroundHeight(p):F2} camera={GameCamera.instance.transform.position:F2} near={GameCamera.instance.GetComponent<Camera>().nearClipPlane:F2} grass(2m)={ClutterSystem.instance.GetGrassCount(p, 2f)}");
            foreach (ItemDrop.ItemData item in Player.GetInventory().GetAllItems())
                _output.WriteLine($"  inventory: {item.m_shared.m_name} x{item.m_stack}" + (WaterBucket.IsBucket(item) ? $" ({item.GetTooltip().Split('\n').Last()})" : ""));
            // FindObjectsByType returns only active objects by default, so the item prefabs under
            // the inactive holder are not listed; only dropped items in the world are.
            foreach (ItemDrop drop in UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
            {
                Vector3 d = drop.transform.position;
                _output.WriteLine($"  drop: {drop.m_itemData.m_shared.m_name} x{drop.m_itemData.m_stack} at ({d.x:F1}, {d.y:F1}, {d.z:F1})");
            }
            foreach (Water.PlacedWater water in UnityEngine.Object.FindObjectsByType<Water.PlacedWater>(FindObjectsSortMode.None))
                _output.WriteLine($"  placed water at ({water.transform.position.x:F1}, {water.transform.position.z:F1}) level={Water.PlacedWater.GetLevel(water.transform.position):F2}");
            _output.WriteLine($"  messages: {string.Join(" | ", Messages)}");
            // Clearing the list means each status shows only the messages that arrived since the
            // previous status.
            Messages.Clear();
        }
    }
}
