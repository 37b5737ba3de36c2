/*
 * Keeps the player's key for each named action, saved as a JSON list under a single PlayerPrefs
 * entry. Defaults builds the full action list, Load lays valid saved keys over it, and Bind
 * changes one key and saves at once. Key, Down and Held read the list through Unity's Input. Load
 * and Bind both keep each key to one action and refuse reserved keys. Label turns an action name
 * into display text, and Bind also uses it in its conflict message.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Strategy.Client
{
    /// <summary>
    /// Rebindable keys, kept in PlayerPrefs like the other preferences. Defaults follow the in-game
    /// help: digits for groups, F5–F8 for camera slots, arrows to pan, A for attack-move.
    /// </summary>
    [Serializable]
    public sealed class HotkeySettings
    {
        const string PreferenceKey = "Strategy.Hotkeys.v1";
        /// <summary>
        /// Keys that can never be bound: None, Escape, both Shift and both Control keys, and the
        /// three mouse buttons. Because None is listed, neither Bind nor a saved set can leave an
        /// action unbound.
        /// </summary>
        static readonly KeyCode[] Reserved = { KeyCode.None, KeyCode.Escape, KeyCode.LeftShift, KeyCode.RightShift, KeyCode.LeftControl, KeyCode.RightControl, KeyCode.Mouse0, KeyCode.Mouse1, KeyCode.Mouse2 };
        /// <summary>
        /// A public field so JsonUtility serializes it; each key is stored as the int value of its
        /// KeyCode.
        /// </summary>
        public List<HotkeyBinding> Bindings = new List<HotkeyBinding>();

        public static HotkeySettings Defaults()
        {
            var settings = new HotkeySettings();
            void Add(string action, KeyCode key) => settings.Bindings.Add(new HotkeyBinding { Action = action, Key = (int)key });
            // KeyCode.Alpha0 plus i gives the digit keys, putting Group0 on 0 through Group9 on 9;
            // the camera slots likewise take F5 through F8.
            for (int i = 0; i < 10; i++) Add("Group" + i, KeyCode.Alpha0 + i);
            for (int i = 0; i < 4; i++) Add("Camera" + i, KeyCode.F5 + i);
            Add("PanLeft", KeyCode.LeftArrow); Add("PanRight", KeyCode.RightArrow); Add("PanUp", KeyCode.UpArrow); Add("PanDown", KeyCode.DownArrow);
            Add("Home", KeyCode.Home); Add("AttackMove", KeyCode.A); Add("Stop", KeyCode.S); Add("ReturnCargo", KeyCode.C);
            Add("TrainWorker", KeyCode.Q); Add("TrainSoldier", KeyCode.W); Add("TrainRanged", KeyCode.E);
            Add("BuildProduction", KeyCode.B); Add("BuildTower", KeyCode.T); Add("BuildHeadquarters", KeyCode.V);
            return settings;
        }

        /// <summary>
        /// Saved keys over the defaults; actions missing from the saved set keep their default, and
        /// a set that binds one key twice gives the defaults.
        /// </summary>
        public static HotkeySettings Load()
        {
            var settings = Defaults();
            HotkeySettings saved = null;
            // Malformed JSON makes JsonUtility throw ArgumentException, which is swallowed; saved
            // stays null and the defaults stand.
            try { saved = JsonUtility.FromJson<HotkeySettings>(PlayerPrefs.GetString(PreferenceKey, "")); } catch (ArgumentException) { }
            if (saved?.Bindings != null)
                foreach (var binding in saved.Bindings)
                {
                    // Only actions the defaults already have are taken. Unknown or null saved
                    // entries are skipped, and so are saved reserved keys.
                    var own = settings.Bindings.Find(b => b.Action == binding?.Action);
                    if (own != null && Array.IndexOf(Reserved, (KeyCode)binding.Key) < 0) own.Key = binding.Key;
                }
            var keys = new HashSet<int>();
            // Any clash throws away the whole saved set, not just the clashing entry. Example: a
            // set that moves Stop to A collides with AttackMove's default A.
            foreach (var binding in settings.Bindings) if (!keys.Add(binding.Key)) return Defaults();
            return settings;
        }

        /// <summary>
        /// Writes the whole list and flushes PlayerPrefs to storage.
        /// </summary>
        public void Save() { PlayerPrefs.SetString(PreferenceKey, JsonUtility.ToJson(this)); PlayerPrefs.Save(); }

        public static string Label(string action)
        {
            // Group names show the digits after the prefix unchanged. Camera slots are counted
            // from 1, so Camera0 shows as 1, and the suffix must parse as an integer. Actions not
            // listed below fall back to their own name.
            if (action.StartsWith("Group", StringComparison.Ordinal)) return Localization.T("Skupina ") + action.Substring(5);
            if (action.StartsWith("Camera", StringComparison.Ordinal)) return Localization.T("Pozice kamery ") + (int.Parse(action.Substring(6)) + 1);
            switch (action)
            {
                case "PanLeft": return Localization.T("Posun vlevo");
                case "PanRight": return Localization.T("Posun vpravo");
                case "PanUp": return Localization.T("Posun nahoru");
                case "PanDown": return Localization.T("Posun dolů");
                case "Home": return Localization.T("Kamera na základnu");
                case "AttackMove": return Localization.T("Útok za pohybu");
                case "Stop": return Localization.T("Stop");
                case "ReturnCargo": return Localization.T("Vrátit náklad");
                case "TrainWorker": return Localization.T("Vycvičit dělníka");
                case "TrainSoldier": return Localization.T("Vycvičit vojáka");
                case "TrainRanged": return Localization.T("Vycvičit střelce");
                case "BuildProduction": return Localization.T("Postavit produkční budovu");
                case "BuildTower": return Localization.T("Postavit věž");
                case "BuildHeadquarters": return Localization.T("Postavit velitelství");
                default: return action;
            }
        }

        public KeyCode Key(string action) { var binding = Bindings.Find(b => b.Action == action); return binding == null ? KeyCode.None : (KeyCode)binding.Key; }
        /// <summary>
        /// Down is true only in the frame the key goes down, and Held is true while it stays down.
        /// Both are false for an action with no binding.
        /// </summary>
        public bool Down(string action) { var key = Key(action); return key != KeyCode.None && Input.GetKeyDown(key); }
        public bool Held(string action) { var key = Key(action); return key != KeyCode.None && Input.GetKey(key); }

        /// <summary>"" when bound and saved; otherwise the reason, and nothing changes.</summary>
        public string Bind(string action, KeyCode key)
        {
            var binding = Bindings.Find(b => b.Action == action);
            if (binding == null) return Localization.T("Neznámá akce.");
            // The checks run in order and return before anything changes: unknown action, reserved
            // key, then a key held by another action. Rebinding an action to its own key passes
            // these checks and still saves.
            if (Array.IndexOf(Reserved, key) >= 0) return Localization.T("Tuto klávesu nelze přiřadit.");
            var other = Bindings.Find(b => b != binding && b.Key == (int)key);
            if (other != null) return Localization.T("Klávesa už patří akci: ") + Label(other.Action);
            binding.Key = (int)key;
            Save();
            return "";
        }
    }

    /// <summary>Sub-tile units of the simulation: 256 per cell, 128 is half a cell.</summary>
    public static class Coordinates
    {
        public const int Unit = 256, Half = 128;
    }
}
