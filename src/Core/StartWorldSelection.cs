using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;

namespace CyriBex.Core
{
    /// <summary>
    /// The character and world the start screen holds, remembered across sessions by exact file
    /// and source. A held character whose file is gone blocks the start instead of handing the
    /// game another one.
    /// </summary>
    internal static class StartWorldSelection
    {
        static readonly StartSelectionRules<PlayerProfile> Characters = new StartSelectionRules<PlayerProfile>(
            p => p.GetFilename(), p => (int)p.m_fileSource, p => p.GetName());
        static readonly StartSelectionRules<World> Worlds = new StartSelectionRules<World>(
            w => w.m_worldName, w => (int)w.m_fileSource, w => w.m_name);
        static StartSelectionMemory _memory = new StartSelectionMemory();
        static string _saved;
        static PlayerProfile _handed;

        static string MemoryPath => Path.Combine(Paths.ConfigPath, "cyribex.start-selection.json");

        internal static string BlockedFile { get; private set; }

        internal static string CharacterRefusal => BlockedFile == null ? null : StartCharacterHandoff.MissingFile + ": " + BlockedFile;

        internal static void Init()
        {
            try
            {
                if (File.Exists(MemoryPath)) _saved = (_memory = StartSelectionMemory.FromJson(File.ReadAllText(MemoryPath))).ToJson();
            }
            catch (Exception exception) { MwLog.Warn("Start selection memory ignored: " + exception.Message); }
            SettingChanged();
            Ledger.Add("start world selection", () =>
            {
                _memory = new StartSelectionMemory();
                _saved = null; _handed = null; BlockedFile = null;
                SettingChanged();
            });
        }

        // Turning the feature on or off starts again from the remembered pair.
        internal static void SettingChanged()
        {
            Characters.Open(_memory.Character);
            Worlds.Open(_memory.World);
        }

        internal static void Pick(FejdStartup menu, PlayerProfile profile)
        {
            Characters.Pick(profile);
            Remember();
        }

        /// <summary>Points the menu's index at the held character, or marks the held file missing.</summary>
        internal static void Apply(FejdStartup menu)
        {
            if (menu == null || menu.m_profiles == null) return;
            string held = Characters.Capture().File;
            int index = Characters.AppliedIndex(menu.m_profiles);
            BlockedFile = held != null && index < 0 ? held : null;
            if (index >= 0) menu.m_profileIndex = index;
        }

        internal static bool HoldingMissing(FejdStartup menu)
        {
            Apply(menu);
            return BlockedFile != null;
        }

        internal static PlayerProfile Visit(FejdStartup menu) => menu?.m_profiles == null ? null : Characters.Selected(menu.m_profiles);

        internal static bool HasCharacter(FejdStartup menu) => Current(menu) != null;

        static PlayerProfile Current(FejdStartup menu)
        {
            if (HoldingMissing(menu) || menu.m_profiles == null) return null;
            int index = menu.m_profileIndex;
            return index >= 0 && index < menu.m_profiles.Count ? menu.m_profiles[index] : null;
        }

        /// <summary>The character the game is about to be handed, remembered with the menu's world; null refuses the start.</summary>
        internal static PlayerProfile RequireCharacter(FejdStartup menu)
        {
            PlayerProfile profile = Current(menu);
            if (profile == null) return null;
            Characters.Pick(profile);
            if (menu.m_world != null) Worlds.Choose(menu.m_world);
            _handed = profile;
            Remember();
            return profile;
        }

        internal static void CharactersChanged() => Characters.Invalidate();

        // A refresh during the load keeps the character the game is reading.
        internal static void KeepHandedCharacter(FejdStartup menu)
        {
            if (menu?.m_profiles == null || _handed == null) return;
            PlayerProfile kept = StartSelectionRules<PlayerProfile>.RefreshDuringLoad(true, _handed,
                Characters.Selected(menu.m_profiles), menu.m_profiles, Characters.Same);
            menu.m_profileIndex = menu.m_profiles.IndexOf(kept);
        }

        /// <summary>The world list with the held world selected on the menu.</summary>
        internal static IReadOnlyList<World> Resolve(FejdStartup menu, List<World> worlds, bool rebuild)
        {
            IReadOnlyList<World> entries = worlds;
            World found = Worlds.ResolveFilename(ref entries, SaveSystem.GetWorldList, menu.m_world?.m_worldName, rebuild);
            if (found != null) menu.m_world = found;
            Remember();
            return entries;
        }

        /// <summary>Selects exactly this character file, such as one just created.</summary>
        internal static bool SelectExact(FejdStartup menu, string file)
        {
            IReadOnlyList<PlayerProfile> entries = menu.m_profiles;
            PlayerProfile profile = Characters.PickExact(ref entries, () => menu.m_profiles, file);
            if (profile == null) return false;
            Apply(menu);
            Remember();
            return true;
        }

        static void Remember()
        {
            _memory.Character = Identity(Characters.Capture());
            _memory.World = Identity(Worlds.Capture());
            string json = _memory.ToJson();
            if (json == _saved) return;
            try
            {
                File.WriteAllText(MemoryPath, json);
                _saved = json;
            }
            catch (Exception exception) { MwLog.Warn("Start selection not saved: " + exception.Message); }
        }

        static StartSaveIdentity Identity<T>(StartSelectionRules<T>.State state) where T : class
        {
            var identity = new StartSaveIdentity { File = state.File, Source = state.Source };
            return identity.Valid ? identity : null;
        }
    }
}
