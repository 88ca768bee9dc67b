/*
 * Keeps a table of named key bindings, each with a parsed default and an optional user override.
 * It saves the overrides as JSON and, on each poll, runs the handler of every binding whose combo
 * was just pressed. KeyTable owns the entries and overrides, and its Rebuild decides each entry's
 * active combo, turning away clashes with other entries, the reserved menu key, other mods and the
 * game's own buttons. Keys is the static front end: it wires the table to ZInput and Unity input,
 * keeps handlers by id, saves after every change and registers teardown with Ledger. Init sets the
 * file path that Save writes to, and Harmony postfixes on ZInput hide game buttons whose physical
 * key belongs to a held modifier combo, worked out once per frame.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using Newtonsoft.Json.Linq;
using TMPro;
using UnityEngine;
using CyriBex.UI;

namespace CyriBex.Core
{
    /// <summary>
    /// An immutable main key name plus three modifier flags; a null Key means unbound, and the
    /// constructor then forces every flag false.
    /// </summary>
    public struct KeyCombo : IEquatable<KeyCombo>
    {
        public static readonly KeyCombo None = new KeyCombo(null, false, false, false);

        /// <summary>
        /// Names that TryParse refuses as the main key, so a lone modifier can never be bound; the
        /// lookup ignores case.
        /// </summary>
        private static readonly HashSet<string> ModifierKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "LeftShift", "RightShift", "LeftControl", "RightControl", "LeftAlt", "RightAlt", "AltGr",
            "LeftCommand", "RightCommand", "LeftApple", "RightApple", "LeftWindows", "RightWindows",
        };

        public readonly string Key;
        public readonly bool Ctrl, Alt, Shift;

        public KeyCombo(string key, bool ctrl, bool alt, bool shift)
        {
            // An empty key becomes null and clears the modifiers, so every unbound combo equals
            // None and hashes the same way.
            Key = string.IsNullOrEmpty(key) ? null : key;
            Ctrl = Key != null && ctrl;
            Alt = Key != null && alt;
            Shift = Key != null && shift;
        }

        public bool IsNone
        {
            get { return Key == null; }
        }

        public bool HasModifier
        {
            get { return Ctrl || Alt || Shift; }
        }

        /// <summary>
        /// Grammar is zero or more of ctrl/control/alt/shift joined by '+', then a key name. For
        /// example "ctrl + shift + f5" splits into three parts, sets Ctrl and Shift, and turns "f5"
        /// into the canonical name. A bare "none" succeeds with None. Null text, an unknown
        /// modifier, an empty or "none" last part, an unknown name or a modifier key as the main
        /// key all fail, and combo is left as None.
        /// </summary>
        public static bool TryParse(string text, Func<string, string> canonical, out KeyCombo combo)
        {
            combo = None;
            if (text == null)
            {
                return false;
            }
            text = text.Trim();
            if (text.Equals("none", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            string[] parts = text.Split('+');
            bool ctrl = false;
            bool alt = false;
            bool shift = false;
            // Every part but the last is a modifier; a repeated one such as "Ctrl+Ctrl+K" just
            // sets the same flag again.
            for (int i = 0; i < parts.Length - 1; i++)
            {
                string modifier = parts[i].Trim().ToLowerInvariant();
                if (modifier == "ctrl" || modifier == "control")
                {
                    ctrl = true;
                }
                else if (modifier == "alt")
                {
                    alt = true;
                }
                else if (modifier == "shift")
                {
                    shift = true;
                }
                else
                {
                    return false;
                }
            }

            string name = parts[parts.Length - 1].Trim();
            // Catches "" and "Ctrl+" (empty last part) and "Shift+None", because "none" is only
            // accepted as the whole text.
            if (name.Length == 0 || name.Equals("none", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            // canonical returns null for a name it does not know, which is treated as a parse
            // failure.
            string key = canonical(name);
            if (key == null || ModifierKeys.Contains(key))
            {
                return false;
            }
            combo = new KeyCombo(key, ctrl, alt, shift);
            return true;
        }

        public override string ToString()
        {
            if (IsNone)
            {
                return "None";
            }
            // Modifiers are always written in the order Ctrl, Alt, Shift, so "shift+ctrl+k" parsed
            // and printed again comes out as "Ctrl+Shift+K", and TryParse reads that text back.
            return (Ctrl ? "Ctrl+" : "") + (Alt ? "Alt+" : "") + (Shift ? "Shift+" : "") + Key;
        }

        public bool Equals(KeyCombo o)
        {
            // Key names are compared ignoring case, matching the case-insensitive hasher in
            // GetHashCode so equal combos hash alike.
            return string.Equals(Key, o.Key, StringComparison.OrdinalIgnoreCase)
                && Ctrl == o.Ctrl && Alt == o.Alt && Shift == o.Shift;
        }

        public override bool Equals(object obj)
        {
            return obj is KeyCombo && Equals((KeyCombo)obj);
        }

        public override int GetHashCode()
        {
            // The three flags fill the low three bits and the key hash is scaled by 8 above them;
            // for example Ctrl+Shift adds 4 + 1 = 5 to the scaled key hash.
            return ((Key == null ? 0 : StringComparer.OrdinalIgnoreCase.GetHashCode(Key)) * 8)
                + (Ctrl ? 4 : 0) + (Alt ? 2 : 0) + (Shift ? 1 : 0);
        }
    }

    public static class KeyHoldRules
    {
        /// <summary>
        /// Held means the key is down and the held modifiers match the combo exactly, so an extra
        /// held modifier makes it false. With pointerGesture set, a modifier combo on Mouse0 also
        /// counts without keyHeld: Ctrl+Mouse0 with only Ctrl held gives true.
        /// </summary>
        public static bool Held(KeyCombo combo, bool keyHeld, bool ctrl, bool alt, bool shift, bool pointerGesture)
        {
            if (combo.IsNone)
            {
                return false;
            }
            if (keyHeld)
            {
                return combo.Ctrl == ctrl && combo.Alt == alt && combo.Shift == shift;
            }
            if (pointerGesture && combo.Key == "Mouse0" && combo.HasModifier)
            {
                return combo.Ctrl == ctrl && combo.Alt == alt && combo.Shift == shift;
            }
            return false;
        }
    }

    public static class KeyMaskRules
    {
        /// <summary>
        /// Only a keyboard combo that has a modifier can mask; any key named Mouse... never masks,
        /// and the pointer-gesture path of Held is switched off.
        /// </summary>
        public static bool Masks(KeyCombo combo, bool keyHeld, bool ctrl, bool alt, bool shift)
        {
            return combo.HasModifier && !combo.Key.StartsWith("Mouse", StringComparison.OrdinalIgnoreCase)
                && KeyHoldRules.Held(combo, keyHeld, ctrl, alt, shift, false);
        }
    }

    public static class Keys
    {
        /// <summary>
        /// Handlers maps entry id to the action run on a press; Planting holds the poll function of
        /// each planting entry.
        /// </summary>
        private static readonly Dictionary<string, Action> Handlers = new Dictionary<string, Action>();
        private static readonly Dictionary<string, Func<bool>> Planting = new Dictionary<string, Func<bool>>();
        /// <summary>
        /// Frame number of the last PumpFarmingPlanting run, so calling it twice in one frame fires
        /// planting handlers only once.
        /// </summary>
        private static int _plantingFrame = -1;
        private static KeyTable _table;
        private static Action<string> _warn;
        /// <summary>
        /// Becomes true the first time Pump sees a ZInput instance; that pass rebuilds the table
        /// once so game-button conflicts are taken into account.
        /// </summary>
        private static bool _gameKeysKnown;
        /// <summary>
        /// Gates ForeignKeyUser; it stays false until Set, Reset or Pump's first ZInput pass, so
        /// registrations made before then are not checked against other mods.
        /// </summary>
        private static bool _checkForeign;

        /// <summary>
        /// Postfixes on the three ZInput button queries. They turn a true result false when
        /// MasksButton reports that the named button's key is part of a held modifier combo; a
        /// false result is never touched.
        /// </summary>
        private static class MaskPatches
        {
            [HarmonyLib.HarmonyPostfix, HarmonyLib.HarmonyPatch(typeof(ZInput), "GetButtonDown")]
            private static void Down(string name, ref bool __result)
            {
                if (__result && MasksButton(name))
                {
                    __result = false;
                }
            }

            [HarmonyLib.HarmonyPostfix, HarmonyLib.HarmonyPatch(typeof(ZInput), "GetButton")]
            private static void Held(string name, ref bool __result)
            {
                if (__result && MasksButton(name))
                {
                    __result = false;
                }
            }

            [HarmonyLib.HarmonyPostfix, HarmonyLib.HarmonyPatch(typeof(ZInput), "GetButtonUp")]
            private static void Up(string name, ref bool __result)
            {
                if (__result && MasksButton(name))
                {
                    __result = false;
                }
            }
        }

        public static event Action MenuRequested;
        internal static event Action BindingsChanged;

        /// <summary>
        /// While true, Pump, Held and masking all do nothing, and TextInputActive reports true.
        /// </summary>
        public static bool Capturing { get; set; }

        public static bool TextInputActive
        {
            get { return Capturing || Typing(); }
        }

        public static string Path { get; private set; }

        public static IList<KeyEntry> Entries
        {
            get { return Table.Entries; }
        }

        /// <summary>
        /// Built on first use with the game and foreign-owner lookups and the cheat check, and its
        /// Changed event is forwarded to BindingsChanged.
        /// </summary>
        private static KeyTable Table
        {
            get
            {
                if (_table == null)
                {
                    _table = new KeyTable(
                        Canonical,
                        GameKeyUser,
                        ForeignKeyUser)
                    {
                        Cheats = CheatKeysLive,
                    };
                    _table.Changed += delegate { Action changed = BindingsChanged; if (changed != null) { changed(); } };
                }
                return _table;
            }
        }

        /// <summary>
        /// Sets the warning sink and the file path under the BepInEx config folder, then loads
        /// overrides. It registers the fixed menu key, patches ZInput, and adds a Ledger teardown
        /// that resets all static state. A failed read is only warned, so bindings fall back to
        /// their defaults.
        /// </summary>
        public static void Init(Action<string> warn)
        {
            _warn = warn;
            Path = System.IO.Path.Combine(Paths.ConfigPath, "cyribex.keys.json");
            try
            {
                if (System.IO.File.Exists(Path))
                {
                    Table.LoadOverrides(System.IO.File.ReadAllText(Path), warn);
                    // An older-format file has had its overrides migrated in memory, so it is
                    // written straight back in the current format.
                    if (Table.Migrated)
                    {
                        Save();
                    }
                }
            }
            catch (Exception e)
            {
                warn("could not read keys file: " + e.Message);
            }
            // The menu entry is fixed, so any stored override for it is ignored and Check accepts
            // only its default.
            Register(KeyTable.MenuId, KeyTable.MenuKey, delegate
            {
                MwLog.Debug("menu key pressed");
                Action handler = MenuRequested;
                if (handler != null)
                {
                    handler();
                }
            }, true);
            var harmony = new HarmonyLib.Harmony("miteren.cyribex.core.keymask");
            harmony.PatchAll(typeof(MaskPatches));
            LedgerTrack.Patch(harmony, "key mask");
            Ledger.Add("key registry", delegate
            {
                _maskFrame = -1;
                _masked.Clear();
                // Dropping the table means Pump and MasksButton return early until something
                // touches Table again, which builds a fresh table with no overrides loaded.
                _table = null;
                Handlers.Clear();
                Planting.Clear();
                _plantingFrame = -1;
                _gameKeysKnown = false;
                _checkForeign = false;
                MenuRequested = null;
                Capturing = false;
            });
        }

        /// <summary>
        /// Public registrations are never fixed; RegisterShared marks the entry as allowed to share
        /// a key with exactly one game button.
        /// </summary>
        public static KeyEntry Register(string id, string defaultCombo, Action onPressed)
        {
            return Register(id, defaultCombo, onPressed, false);
        }

        public static KeyEntry Register(string id, string defaultCombo, Action onPressed, KeyScope scope)
        {
            return Register(id, defaultCombo, onPressed, false, false, scope);
        }

        public static KeyEntry RegisterShared(string id, string defaultCombo, Action onPressed)
        {
            return Register(id, defaultCombo, onPressed, false, true);
        }

        /// <summary>
        /// Table.Register throws on an empty or duplicate id or an invalid default. An entry that
        /// could not be bound is still kept, with its handler stored and its reason warned, and a
        /// later Rebuild may bind it.
        /// </summary>
        private static KeyEntry Register(
            string id, string defaultCombo, Action onPressed, bool isFixed, bool sharesGameButton = false,
            KeyScope scope = KeyScope.Anywhere)
        {
            KeyEntry entry = Table.Register(id, defaultCombo, isFixed, false, sharesGameButton, scope);
            Handlers[id] = onPressed;
            // A teardown is added only while Ledger has an owner; otherwise the binding stays for
            // the life of the table.
            if (Ledger.Owner != null)
            {
                Ledger.Add("key " + id, delegate { Unregister(entry); });
            }
            if (entry.Problem != null && _warn != null)
            {
                _warn("key " + id + " unbound: " + entry.Problem);
            }
            return entry;
        }

        /// <summary>
        /// Handlers are removed only when the table still holds this exact instance, so a stale
        /// teardown after a table reset cannot remove a newer registration with the same id.
        /// </summary>
        private static void Unregister(KeyEntry entry)
        {
            if (_table == null || !_table.Unregister(entry))
            {
                return;
            }
            Handlers.Remove(entry.Id);
            Planting.Remove(entry.Id);
        }

        /// <summary>
        /// Planting entries must have ids starting with "farming.". Pump and masking skip them;
        /// PumpFarmingPlanting polls the given down function instead, and a teardown is always
        /// added.
        /// </summary>
        internal static KeyEntry RegisterFarmingPlanting(string id, string combo, Func<bool> down, Action pressed)
        {
            KeyEntry entry = Table.Register(id, combo, false, true);
            Handlers[id] = pressed;
            Planting[id] = down;
            Ledger.Add("planting key " + id, delegate { Unregister(entry); });
            return entry;
        }

        /// <summary>
        /// Runs at most once per frame and not while capturing or typing; each bound planting entry
        /// whose poll returns true has its handler run.
        /// </summary>
        public static void PumpFarmingPlanting()
        {
            if (_table == null || Capturing || Typing() || _plantingFrame == Time.frameCount)
            {
                return;
            }
            _plantingFrame = Time.frameCount;
            foreach (KeyEntry e in _table.Entries)
            {
                if (!e.FarmingPlanting)
                {
                    continue;
                }
                Func<bool> held;
                if (e.Combo.IsNone || !Planting.TryGetValue(e.Id, out held) || !held())
                {
                    continue;
                }
                // The handler was stored with the poll function in RegisterFarmingPlanting, so it
                // is present whenever Planting had an entry.
                Handlers[e.Id]();
            }
        }

        /// <summary>
        /// Text that cannot be parsed returns Unknown with an "invalid key" message. Otherwise the
        /// table decides, the message is either "id=Ctrl+K" or Describe's reason, and only Ok saves
        /// the file.
        /// </summary>
        public static BindResult Set(string id, string combo, out string message)
        {
            KeyCombo parsed;
            if (!Table.TryParse(combo, out parsed))
            {
                message = "invalid key: " + combo;
                return BindResult.Unknown;
            }
            // Turned on before the check so that this and every later rebuild asks other mods for
            // conflicts.
            _checkForeign = true;
            string other;
            BindResult result = Table.Set(id, parsed, out other);
            message = result == BindResult.Ok ? id + "=" + parsed : KeyTable.Describe(result, parsed, other);
            if (result == BindResult.Ok)
            {
                Save();
            }
            return result;
        }

        /// <summary>
        /// Removes the override and saves even when the id is unknown, in which case null is
        /// returned.
        /// </summary>
        public static KeyEntry Reset(string id)
        {
            _checkForeign = true;
            KeyEntry entry = Table.Reset(id);
            Save();
            return entry;
        }

        /// <summary>
        /// Returns null both for an unknown id and for an entry that is currently unbound.
        /// </summary>
        internal static string BindingText(string id)
        {
            KeyEntry entry = Table.Find(id);
            KeyCombo c = entry != null ? entry.Combo : KeyCombo.None;
            return c.IsNone ? null : c.ToString();
        }

        /// <summary>
        /// Gives the game user of a combo string as reported by NativeKeyRules, or null when the
        /// text does not parse.
        /// </summary>
        public static string NativeUser(string combo)
        {
            KeyCombo parsed;
            return !Table.TryParse(combo, out parsed) ? null : Table.NativeUser(parsed);
        }

        public static string NativeUser(string key, bool ctrl, bool alt, bool shift)
        {
            // A name that Canonical cannot resolve is passed through as typed.
            return string.IsNullOrEmpty(key) ? null : Table.NativeUser(new KeyCombo(Canonical(key) ?? key, ctrl, alt, shift));
        }

        private static bool CheatKeysLive()
        {
            return Player.m_debugMode && Console.instance != null && Console.instance.IsCheatsEnabled();
        }

        /// <summary>
        /// Returns a conflict message for a combo string, or null when it is empty, "None",
        /// unparseable or free. It checks against the table's reserved key, its entries and the
        /// given foreign-owner lookup.
        /// </summary>
        internal static string CheckForeign(string combo, Func<KeyCombo, string> foreignOwner)
        {
            if (string.IsNullOrEmpty(combo) || combo == "None")
            {
                return null;
            }
            KeyCombo parsed;
            if (!Table.TryParse(combo, out parsed) || parsed.IsNone)
            {
                return null;
            }
            string other;
            BindResult result = Table.CheckForeign(parsed, foreignOwner, out other);
            return result == BindResult.Ok ? null : KeyTable.Describe(result, parsed, other);
        }

        /// <summary>
        /// Writes the whole overrides JSON each time; any failure, including a null Path before
        /// Init, is only warned.
        /// </summary>
        private static void Save()
        {
            try
            {
                System.IO.File.WriteAllText(Path, Table.OverridesJson());
            }
            catch (Exception e)
            {
                if (_warn != null)
                {
                    _warn("could not write keys file: " + e.Message);
                }
            }
        }

        public static void Pump()
        {
            if (_table == null)
            {
                return;
            }
            // Runs once, after ZInput exists: the rebuild can now find game buttons and other
            // mods, and every entry left unbound is warned.
            if (!_gameKeysKnown && ZInput.instance != null)
            {
                _gameKeysKnown = true;
                _checkForeign = true;
                _table.Rebuild(null, null);
                foreach (KeyEntry e in _table.Entries)
                {
                    if (e.Problem != null && _warn != null)
                    {
                        _warn("key " + e.Id + " unbound: " + e.Problem);
                    }
                }
            }
            // This check comes after the one-time rebuild, so that rebuild still happens while the
            // player is typing.
            if (Capturing || Typing())
            {
                return;
            }
            bool cheats = CheatKeysLive();
            foreach (KeyEntry e in _table.Entries)
            {
                if (e.FarmingPlanting)
                {
                    continue;
                }
                // While cheats are live, a non-fixed entry whose key NativeKeyRules.Cheat reports
                // is skipped; fixed entries such as the menu still fire.
                if (e.Combo.IsNone || (cheats && !e.Fixed && NativeKeyRules.Cheat(e.Combo.Key) != null))
                {
                    continue;
                }
                Action handler;
                if (!Handlers.TryGetValue(e.Id, out handler) || handler == null || !Down(e.Combo))
                {
                    continue;
                }
                // A failing handler is warned and the loop goes on, so the remaining entries are
                // still polled this frame.
                try
                {
                    handler();
                }
                catch (Exception ex)
                {
                    if (_warn != null)
                    {
                        _warn("key " + e.Id + " handler failed: " + ex);
                    }
                }
            }
        }

        /// <summary>
        /// Reports a continuous hold rather than a press, and ignores typing; only Capturing, an
        /// unknown id or an unbound entry returns false early. Stored keys come from Canonical, so
        /// they are valid KeyCode names for Enum.Parse.
        /// </summary>
        public static bool Held(string id, bool pointerGesture = false)
        {
            KeyEntry entry = Table.Find(id);
            if (Capturing || entry == null || entry.Combo.IsNone)
            {
                return false;
            }
            KeyCombo c = entry.Combo;
            KeyCode key = (KeyCode)Enum.Parse(typeof(KeyCode), c.Key);
            return KeyHoldRules.Held(
                c,
                ZInput.GetKey(key, false),
                ZInput.GetKey(KeyCode.LeftControl, false) || ZInput.GetKey(KeyCode.RightControl, false),
                ZInput.GetKey(KeyCode.LeftAlt, false) || ZInput.GetKey(KeyCode.RightAlt, false),
                ZInput.GetKey(KeyCode.LeftShift, false) || ZInput.GetKey(KeyCode.RightShift, false),
                pointerGesture);
        }

        /// <summary>
        /// True only on the frame the key goes down with an exact modifier match; Ctrl+K pressed
        /// with Ctrl and Shift held returns false.
        /// </summary>
        private static bool Down(KeyCombo c)
        {
            KeyCode key = (KeyCode)Enum.Parse(typeof(KeyCode), c.Key);
            if (!ZInput.GetKeyDown(key, false))
            {
                return false;
            }
            bool ctrlHeld = ZInput.GetKey(KeyCode.LeftControl, false) || ZInput.GetKey(KeyCode.RightControl, false);
            bool altHeld = ZInput.GetKey(KeyCode.LeftAlt, false) || ZInput.GetKey(KeyCode.RightAlt, false);
            bool shiftHeld = ZInput.GetKey(KeyCode.LeftShift, false) || ZInput.GetKey(KeyCode.RightShift, false);
            return ctrlHeld == c.Ctrl && altHeld == c.Alt && shiftHeld == c.Shift;
        }

        /// <summary>
        /// Text input counts as active when the console or a game prompt is open, chat has focus,
        /// or the selected UI object has a focused TextMeshPro or legacy input field.
        /// </summary>
        private static bool Typing()
        {
            if (Console.IsVisible() || WindowInput.GamePromptVisible())
            {
                return true;
            }
            if (Chat.instance != null && Chat.instance.HasFocus())
            {
                return true;
            }
            UnityEngine.EventSystems.EventSystem es = UnityEngine.EventSystems.EventSystem.current;
            GameObject selected = es != null ? es.currentSelectedGameObject : null;
            if (selected == null)
            {
                return false;
            }
            TMP_InputField tmp = selected.GetComponent<TMP_InputField>();
            if (tmp != null && tmp.isFocused)
            {
                return true;
            }
            UnityEngine.UI.InputField plain = selected.GetComponent<UnityEngine.UI.InputField>();
            return plain != null && plain.isFocused;
        }

        /// <summary>
        /// Resolves a name to its KeyCode spelling ignoring case, so "f5" becomes "F5"; unknown
        /// names and KeyCode.None give null.
        /// </summary>
        private static string Canonical(string name)
        {
            try
            {
                KeyCode key = (KeyCode)Enum.Parse(typeof(KeyCode), name, true);
                return key == KeyCode.None ? null : key.ToString();
            }
            catch (ArgumentException)
            {
                return null;
            }
        }

        /// <summary>
        /// Game button names hidden during the current frame, the frame they were collected in, and
        /// a flag that makes nested MasksButton calls return false while collecting.
        /// </summary>
        private static readonly HashSet<string> _masked = new HashSet<string>();
        private static int _maskFrame = -1;
        private static bool _masking;

        internal static bool MasksButton(string button)
        {
            if (_table == null || button == null || _masking)
            {
                return false;
            }
            // The first query of a frame recomputes the set and later queries reuse it; an
            // exception during collection leaves the set empty for that frame.
            if (_maskFrame != Time.frameCount)
            {
                _maskFrame = Time.frameCount;
                _masked.Clear();
                _masking = true;
                try
                {
                    CollectMasked();
                }
                catch (Exception)
                {
                    _masked.Clear();
                }
                finally
                {
                    _masking = false;
                }
            }
            return _masked.Count > 0 && _masked.Contains(button);
        }

        /// <summary>
        /// For each bound, non-planting combo with a modifier and a handler whose key is down, the
        /// modifier state is read once and checked with KeyMaskRules. Typing is checked on the
        /// first match only, and if it is true nothing is masked. For example, with Ctrl+E bound
        /// and Ctrl+E held, every game button bound to E is hidden.
        /// </summary>
        private static void CollectMasked()
        {
            if (Capturing)
            {
                return;
            }
            bool? ctrlHeld = null;
            bool? altHeld = null;
            bool? shiftHeld = null;
            bool? typing = null;
            foreach (KeyEntry e in _table.Entries)
            {
                if (e.FarmingPlanting)
                {
                    continue;
                }
                KeyCombo c = e.Combo;
                if (c.IsNone || !c.HasModifier || !Handlers.ContainsKey(e.Id))
                {
                    continue;
                }
                KeyCode key = (KeyCode)Enum.Parse(typeof(KeyCode), c.Key);
                if (!ZInput.GetKey(key, false))
                {
                    continue;
                }
                if (ctrlHeld == null)
                {
                    ctrlHeld = ZInput.GetKey(KeyCode.LeftControl, false) || ZInput.GetKey(KeyCode.RightControl, false);
                    altHeld = ZInput.GetKey(KeyCode.LeftAlt, false) || ZInput.GetKey(KeyCode.RightAlt, false);
                    shiftHeld = ZInput.GetKey(KeyCode.LeftShift, false) || ZInput.GetKey(KeyCode.RightShift, false);
                }
                if (!KeyMaskRules.Masks(c, true, ctrlHeld.Value, altHeld.Value, shiftHeld.Value))
                {
                    continue;
                }
                if (typing == null)
                {
                    typing = Typing();
                }
                if (typing.Value)
                {
                    return;
                }
                // The modifiers are dropped because game buttons are matched by physical key
                // alone.
                GameButtons(new KeyCombo(c.Key, false, false, false), delegate(string name) { _masked.Add(name); });
            }
        }

        /// <summary>
        /// Off until _checkForeign is set, so early rebuilds never ask other mods about owners.
        /// </summary>
        private static string ForeignKeyUser(KeyCombo c)
        {
            if (!_checkForeign || c.IsNone)
            {
                return null;
            }
            return OtherMods.ForeignKeyOwner(c.ToString(), null);
        }

        /// <summary>
        /// Gives the first game button bound to the combo's key, or null.
        /// </summary>
        private static string GameKeyUser(KeyCombo c)
        {
            string first = null;
            GameButtons(c, delegate(string name) { if (first == null) { first = name; } });
            return first;
        }

        /// <summary>
        /// Converts the KeyCode to an Input System key and gets that keyboard control. It reports
        /// each ZInput button whose non-composite binding path matches the control, once per
        /// button. Nothing is reported without a ZInput instance or keyboard, for None, or when the
        /// key has no Input System equivalent.
        /// </summary>
        private static void GameButtons(KeyCombo c, Action<string> found)
        {
            ZInput zi = ZInput.instance;
            var kb = UnityEngine.InputSystem.Keyboard.current;
            if (zi == null || kb == null || c.IsNone)
            {
                return;
            }
            UnityEngine.InputSystem.Key k;
            if (!ZInput.TryKeyCodeToKey((KeyCode)Enum.Parse(typeof(KeyCode), c.Key), out k) || k == UnityEngine.InputSystem.Key.None)
            {
                return;
            }
            var control = kb[k];
            foreach (ZInput.ButtonDef b in zi.m_buttons.Values)
            {
                if (b.ButtonAction == null)
                {
                    continue;
                }
                foreach (var binding in b.ButtonAction.bindings)
                {
                    if (binding.isComposite || string.IsNullOrEmpty(binding.effectivePath))
                    {
                        continue;
                    }
                    if (UnityEngine.InputSystem.InputControlPath.Matches(binding.effectivePath, control))
                    {
                        found(b.Name);
                        break;
                    }
                }
            }
        }
    }

    public static class KeyScopeRules
    {
        /// <summary>
        /// Anywhere overlaps every scope; any other two scopes overlap only when they are equal.
        /// </summary>
        public static bool Overlap(KeyScope a, KeyScope b)
        {
            return a == KeyScope.Anywhere || b == KeyScope.Anywhere || a == b;
        }
    }

    /// <summary>
    /// Default is fixed at registration; Combo is the binding chosen by the last Rebuild, or None
    /// with Problem saying why.
    /// </summary>
    public sealed class KeyEntry
    {
        public string Id { get; internal set; }
        public KeyCombo Default { get; internal set; }
        public KeyCombo Combo { get; internal set; }
        public bool Fixed { get; internal set; }
        public bool FarmingPlanting { get; internal set; }
        public bool SharesGameButton { get; internal set; }
        public KeyScope Scope { get; internal set; }
        public string Problem { get; internal set; }
        /// <summary>
        /// The id text before the first dot, so "farming.plant" gives "farming"; an id with no dot
        /// or a leading dot is returned whole.
        /// </summary>
        public string Owner
        {
            get
            {
                int dot = Id.IndexOf('.');
                return dot <= 0 ? Id : Id.Substring(0, dot);
            }
        }
    }

    public sealed class KeyTable
    {
        public const string MenuId = "core.menu";
        public const string MenuKey = "F8";
        /// <summary>
        /// Reserved JSON property that holds the file format; a file without it is read as format 1
        /// and migrated up to Format.
        /// </summary>
        public const string FormatId = "_format";
        public const int Format = 2;

        private readonly Func<string, string> _canonical;
        private Func<KeyCombo, string> _gameKey;
        private Func<KeyCombo, string> _foreignKey;
        internal event Action Changed;
        public Func<bool> Cheats;
        private readonly List<KeyEntry> _entries = new List<KeyEntry>();
        /// <summary>
        /// Maps id to combo text and holds only values that differ from the default. It outlives
        /// unregistering, so an id registered again gets its override back.
        /// </summary>
        private readonly Dictionary<string, string> _overrides =
            new Dictionary<string, string>(StringComparer.Ordinal);

        public KeyTable(Func<string, string> canonical, Func<KeyCombo, string> gameKey, Func<KeyCombo, string> foreignKey = null)
        {
            _canonical = canonical;
            // Missing lookups are replaced with ones that report no owner, so Free can call them
            // without null checks.
            _gameKey = gameKey ?? delegate(KeyCombo c) { return null; };
            _foreignKey = foreignKey ?? delegate(KeyCombo c) { return null; };
        }

        public IList<KeyEntry> Entries
        {
            // Read-only view in registration order, which is also the order in which Rebuild gives
            // out combos.
            get { return _entries.AsReadOnly(); }
        }

        public KeyEntry Find(string id)
        {
            return _entries.Find(delegate(KeyEntry e) { return e.Id == id; });
        }

        /// <summary>
        /// Every registration rebuilds the whole table, and because earlier entries are bound
        /// first, an older entry keeps a combo that a new entry clashes with.
        /// </summary>
        public KeyEntry Register(
            string id, string defaultCombo, bool isFixed = false, bool farmingPlanting = false,
            bool sharesGameButton = false, KeyScope scope = KeyScope.Anywhere)
        {
            if (string.IsNullOrEmpty(id))
            {
                throw new ArgumentException("key id is empty");
            }
            if (farmingPlanting && !id.StartsWith("farming.", StringComparison.Ordinal))
            {
                throw new ArgumentException("planting keys belong to Farming");
            }
            if (Find(id) != null)
            {
                throw new InvalidOperationException("key '" + id + "' is already registered");
            }
            KeyCombo def;
            if (!KeyCombo.TryParse(defaultCombo, _canonical, out def))
            {
                throw new ArgumentException("key '" + id + "' has invalid default '" + defaultCombo + "'");
            }
            KeyEntry entry = new KeyEntry { Id = id, Default = def, Fixed = isFixed, FarmingPlanting = farmingPlanting, SharesGameButton = sharesGameButton, Scope = scope };
            _entries.Add(entry);
            Rebuild(null, null);
            return entry;
        }

        /// <summary>
        /// Matches by reference and rebuilds, so entries that this one blocked can now bind.
        /// </summary>
        public bool Unregister(KeyEntry entry)
        {
            if (entry == null)
            {
                return false;
            }
            int index = _entries.FindIndex(delegate(KeyEntry e) { return object.ReferenceEquals(e, entry); });
            if (index < 0)
            {
                return false;
            }
            _entries.RemoveAt(index);
            Rebuild(null, null);
            return true;
        }

        public bool TryParse(string text, out KeyCombo combo)
        {
            return KeyCombo.TryParse(text, _canonical, out combo);
        }

        /// <summary>
        /// A fixed entry accepts only its own default; others go through Free with the current
        /// foreign lookup and live cheat state.
        /// </summary>
        public BindResult Check(string id, KeyCombo combo, out string other)
        {
            other = null;
            KeyEntry entry = Find(id);
            if (entry == null)
            {
                return BindResult.Unknown;
            }
            if (entry.Fixed)
            {
                return entry.Default.Equals(combo) ? BindResult.Ok : BindResult.Fixed;
            }
            return Free(entry, combo, _foreignKey, out other, CheatsOn());
        }

        public BindResult CheckForeign(KeyCombo combo, Func<KeyCombo, string> foreignKey, out string other)
        {
            return Free(null, combo, foreignKey ?? _foreignKey, out other, CheatsOn());
        }

        /// <summary>
        /// Choosing the default removes the override so the file keeps only differences; choosing
        /// None stores "None", which parses back as an explicit unbinding.
        /// </summary>
        public BindResult Set(string id, KeyCombo combo, out string other)
        {
            BindResult result = Check(id, combo, out other);
            if (result != BindResult.Ok)
            {
                return result;
            }
            KeyEntry entry = Find(id);
            if (combo.Equals(entry.Default))
            {
                _overrides.Remove(id);
            }
            else
            {
                _overrides[id] = combo.ToString();
            }
            Rebuild(null, null);
            return BindResult.Ok;
        }

        public KeyEntry Reset(string id)
        {
            _overrides.Remove(id);
            Rebuild(null, null);
            return Find(id);
        }

        /// <summary>
        /// Clears every entry first, then binds entries in list order. Free compares only against
        /// combos already assigned, so earlier entries win: if A holds K and B defaults to K, B
        /// gets "clash: K is used by A". An override that does not parse falls back to the default,
        /// and fixed entries bind without any check.
        /// </summary>
        public void Rebuild(Func<KeyCombo, string> gameKey = null, Func<KeyCombo, string> foreignKey = null)
        {
            if (gameKey != null)
            {
                _gameKey = gameKey;
            }
            if (foreignKey != null)
            {
                _foreignKey = foreignKey;
            }
            foreach (KeyEntry entry in _entries)
            {
                entry.Combo = KeyCombo.None;
                entry.Problem = null;
            }
            foreach (KeyEntry entry in _entries)
            {
                KeyCombo candidate = entry.Default;
                string stored;
                if (!entry.Fixed && _overrides.TryGetValue(entry.Id, out stored))
                {
                    KeyCombo parsed;
                    if (TryParse(stored, out parsed))
                    {
                        candidate = parsed;
                    }
                }
                string other = null;
                // Cheat keys are ignored here, so a binding does not come and go when cheats are
                // switched on or off.
                BindResult result = entry.Fixed ? BindResult.Ok : Free(entry, candidate, _foreignKey, out other, false);
                if (result == BindResult.Ok)
                {
                    entry.Combo = candidate;
                }
                else
                {
                    entry.Problem = Describe(result, candidate, other);
                }
            }
            Action changed = Changed;
            if (changed != null)
            {
                changed();
            }
        }

        private bool CheatsOn()
        {
            return Cheats != null && Cheats();
        }

        public string NativeUser(KeyCombo combo)
        {
            return NativeKeyRules.User(combo, CheatsOn(), _gameKey);
        }

        /// <summary>
        /// Checks in order: None is free, then the reserved menu key, then another entry in an
        /// overlapping scope (any entry when e is null), then other mods. After that come native
        /// keys allowed for planting and finally game buttons. A shared entry may still take a key
        /// when it is the only game button using it.
        /// </summary>
        private BindResult Free(KeyEntry e, KeyCombo combo, Func<KeyCombo, string> foreignKey, out string other, bool cheats)
        {
            other = null;
            if (combo.IsNone)
            {
                return BindResult.Ok;
            }
            // Only the key is compared, so Ctrl+F8 and Shift+F8 are reserved too.
            if (string.Equals(combo.Key, MenuKey, StringComparison.OrdinalIgnoreCase))
            {
                other = MenuId;
                return BindResult.Reserved;
            }
            foreach (KeyEntry existing in _entries)
            {
                if (!ReferenceEquals(existing, e))
                {
                    if (existing.Combo.Equals(combo))
                    {
                        if (e == null || KeyScopeRules.Overlap(e.Scope, existing.Scope))
                        {
                            other = existing.Id;
                            return BindResult.Clash;
                        }
                    }
                }
            }
            if (foreignKey != null)
            {
                other = foreignKey(combo);
                if (other != null)
                {
                    return BindResult.Clash;
                }
            }
            if (e != null && e.FarmingPlanting && FarmingKeyRules.AllowsNative(combo.Key))
            {
                return BindResult.Ok;
            }
            other = NativeKeyRules.User(combo, cheats, _gameKey);
            if (other != null && e != null && e.SharesGameButton && NativeKeyRules.OnlyButton(combo, cheats, _gameKey))
            {
                other = null;
                return BindResult.Ok;
            }
            return other == null ? BindResult.Ok : BindResult.GameKey;
        }

        public static string Describe(BindResult r, KeyCombo combo, string other)
        {
            switch (r)
            {
                case BindResult.Ok:
                    return "ok";
                case BindResult.Reserved:
                    return "reserved: F8 opens the CyriBex menu";
                case BindResult.Clash:
                    return "clash: " + combo + " is used by " + other;
                case BindResult.GameKey:
                    return "game key: " + combo + " is the game's " + other;
                case BindResult.Fixed:
                    return "fixed: this key cannot be changed";
                default:
                    return "unknown key id";
            }
        }

        public bool Migrated { get; private set; }

        /// <summary>
        /// Swaps Mouse3 and Mouse4 in a single pass, so "Ctrl+Mouse3" becomes "Ctrl+Mouse4" and is
        /// not swapped back. Word boundaries keep a name like "Mouse34" unchanged.
        /// </summary>
        public static string SwapMouseSides(string combo)
        {
            if (string.IsNullOrEmpty(combo))
            {
                return combo;
            }
            return System.Text.RegularExpressions.Regex.Replace(
                combo,
                @"\bMouse([34])\b",
                delegate(System.Text.RegularExpressions.Match m) { return m.Groups[1].Value == "3" ? "Mouse4" : "Mouse3"; });
        }

        /// <summary>
        /// Writes the format marker first, then each override as an id to text property.
        /// </summary>
        public string OverridesJson()
        {
            var o = new JObject();
            o[FormatId] = Format.ToString(System.Globalization.CultureInfo.InvariantCulture);
            foreach (KeyValuePair<string, string> kv in _overrides)
            {
                o[kv.Key] = kv.Value;
            }
            return o.ToString(Newtonsoft.Json.Formatting.Indented);
        }

        /// <summary>
        /// Clears the old overrides, reads text values and warns on any other kind. When the format
        /// is below Format, every value has its mouse sides swapped and Migrated is set. A value
        /// like "_format":"x" fails int.TryParse, which sets format to 0 and triggers migration.
        /// Invalid JSON is warned and the defaults are used, and empty input returns before
        /// Rebuild.
        /// </summary>
        public void LoadOverrides(string json, Action<string> warn)
        {
            _overrides.Clear();
            Migrated = false;
            if (string.IsNullOrEmpty(json))
            {
                return;
            }
            try
            {
                int format = 1;
                foreach (JProperty p in JObject.Parse(json).Properties())
                {
                    if (p.Name == FormatId)
                    {
                        int.TryParse((string)p.Value ?? "", out format);
                    }
                    else if (p.Value.Type == JTokenType.String)
                    {
                        _overrides[p.Name] = (string)p.Value;
                    }
                    else if (warn != null)
                    {
                        warn("keys file entry '" + p.Name + "' is not text, ignored");
                    }
                }
                if (format < Format)
                {
                    foreach (string id in new List<string>(_overrides.Keys))
                    {
                        _overrides[id] = SwapMouseSides(_overrides[id]);
                    }
                    Migrated = true;
                }
            }
            catch (Exception e)
            {
                if (warn != null)
                {
                    warn("keys file is not valid JSON, using defaults: " + e.Message);
                }
            }
            Rebuild(null, null);
        }
    }
}
