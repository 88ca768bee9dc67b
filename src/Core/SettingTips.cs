/*
 * Supplies the explanation text for each setting and key, and works out where on screen a settings
 * tooltip should be placed. The descriptions sit in one flat array of alternating ids and texts.
 * The first lookup splits that array into an exact-match dictionary and a list of wildcard
 * prefixes ordered longest first. Find checks the dictionary before the prefixes, and Shown sends
 * the text to the translation layer under the table key that matched. Note and PermissionNote add
 * lines about server policy and about who may change a setting. The placement methods treat y as
 * growing upward and describe a rectangle by its top-left corner: Place tries several candidates
 * around the row and the pointer, and Left, Clear and Hits clamp each one and test it against the
 * bounds, the label and the row.
 */
using System;
using System.Collections.Generic;

namespace CyriBex.Core
{
    /// <summary>Load-time setting explanations; the engine publishes no setting descriptions.</summary>
    public static class SettingTips
    {
        /// <summary>A tooltip stays this far, in pixels, from whatever it explains.</summary>
        public const float Gap = 8f;

        /// <summary>Layout estimate for the tooltip's wrapped footer.</summary>
        public const float FooterHeight = 96f;

        /// <summary>
        /// Exact-match descriptions keyed by the full setting id and compared ordinally. This stays
        /// null until the first Find call builds it through Index. Because Index assigns it last, a
        /// non-null value means both lookup caches are ready.
        /// </summary>
        private static Dictionary<string, string> _exact;
        /// <summary>
        /// Wildcard entries: each key is a table key with its trailing asterisk removed, sorted
        /// from longest to shortest so the most specific prefix is tried first. It is filled in the
        /// same Index pass as the dictionary above and is not changed afterwards.
        /// </summary>
        private static List<KeyValuePair<string, string>> _prefixes;

        /// <summary>Every public description.</summary>
        private static readonly string[] Table =
        {
            "crafting.craft_speed", "Multiplies crafting and upgrade speed. 1 keeps the current speed, including other mods and skills.",
            "crafting.forge_cap", "Limits upgrades at the Forge of Potential. Turn this off to allow uncapped upgrades.",
            "crafting.forge_max_quality", "Sets the highest quality the Forge of Potential can reach while Cap Forge quality is on.",
            "crafting.rested_delay", "Seconds of rest before Rested is granted. Native keeps the current delay, including other mods.",
            "crafting.night_torches", "Lights placed torches only at night. Stored fuel is preserved during daylight.",
            "crafting.kitchen_rate", "Multiplies cooking, fermentation and sap collection speed, together with seasonal rates. Changes also rescale current batches.",
            "crafting.kitchen_no_burn", "Keeps cooked food from turning into coal. Already burned food stays burned.",
            "crafting.automation_leave", "Leaves this many of each item in each chest when feeding stations or tames. Shared remote chests are excluded while a reserve is set.",
            "crafting.tames_from_chests", "Hungry tames eat accepted food from accessible chests within their eating range. Shared remote chests are excluded.",
            "crafting.honey_rate", "Multiplies honey production speed together with the season. 1 keeps the current rate.",
            "travel.paved_road_bonus", "Increases jog and run speed and reduces running stamina use on paved terrain by this percent. Zero disables the bonus; floors, ships, swimming and jumping receive none.",
            "travel.ship_propulsion", "Multiplies each ship's sail and paddle force, from 0.5 to 2. A value of 1 keeps its original force.",
            "travel.ship_steering", "Multiplies each ship's rudder response and steering force, from 0.5 to 2. A value of 1 keeps its original steering.",
            "world.arrival_scene_budget", "Targets this many milliseconds of object creation per scene update during loading screens and teleports. Native keeps the original schedule.",
            "world.zone_residency", "Keeps terrain from up to four long visits or recent deaths loaded briefly. Pieces and creatures still unload at their usual range.",
            "world.distant_cloth", "Reduces cloth simulation and offscreen animation for idle players more than 60 meters away. Nearby players and attacks keep full animation.",
            "world.player_cap", "Maximum players after the next world start, from 1 to 64. Crossplay keeps its native limit of 10.",
            "keys.core.menu", "Opens and closes this window.",
            "keys.core.search", "Puts the cursor in the search box of the window that is open.",
            "core.admins_connected", "Grants or removes admin access for this player.",
            "core.admins_offline", "Removes admin access for this offline player.",
            "core.admins_read_only", "Admins on a crossplay connection can view the list but can’t change it.",
            "core.admins_protected", "The host and your own admin access can’t be changed here.",
            "core.character_select", "Shows the CyriBex character list with saved lifetime stats. Remove first backs up the selected character; backup failure cancels removal.",
            "core.death_card", "Shows a card while you wait to respawn: what the death cost, where your grave is, what you kept and where you wake.",
            "core.compass_pin_names", "Writes the name of each pin under the compass.",
            "core.compass_pin_range", "How near a pin must be to show on the compass, in meters.",
            "core.hud_chat", "Draws the chat in the CyriBex look and lets world clicks pass through when unfocused. Page Up and Page Down page through open chat; the mouse wheel scrolls over it.",
            "core.low_health_pulse", "Pulses the edges of the screen while your health is low, and flashes them when you have too little eitr for what you tried.",
            "core.pickup", "Shows pickups and skill gains as short rows at the top left in place of the game's own messages.",
            "core.hud", "Replaces the game's health, stamina and eitr panels with one framed panel. Off puts the game's own back.",
            "core.hud_hotbar", "Draws the hotbar in the CyriBex look.",
            "core.compass", "Shows nearby map pins, other players' temporary shouts and pings, and their distances. Your last grave shows at any distance until recovered or removed.",
            "core.hud_text", "Shows the lines of text under the minimap.",
            "core.hud_effects", "Draws your active effects in the CyriBex look.",
            "core.hud_vitals", "Shows the framed health, stamina and eitr bars.",
            "core.hud_food", "Shows your food, mead and ammo beside the health bars.",
            "core.hud_gear", "Shows the durability of your equipped gear at the bottom left.",
            "core.hud_carry", "Shows your carry weight and limit above the gear panel. Near the limit it turns gold, and red when you are over it.",
            "core.hud_numbers", "Shows the numbers on the health, stamina, eitr and adrenaline bars.",
            "core.hud_food_timers", "Always shows the time left on a food, shows it only in the last minute, or hides it.",
            "core.key_hints", "Shows a bar of key hints at the bottom of the screen for what you can do right now.",
            "core.loading_overlay", "Shows the world's name, the loading step and the game's tips over a full picture while a world loads. Off leaves the game's own loading screen.",
            "core.loading_pictures", "Chooses from installed loading artwork and PNG or JPEG images in BepInEx/config/CyriBex/loading. Off shows the game's own loading picture.",
            "core.cursor", "Uses the CyriBex pointer in place of the game's.",
            "core.cursor_size", "How large the pointer is drawn, in pixels.",
            "core.saved_objects_extra_data", "Gathers extra data only for the objects being saved, so saving takes less work. Leave it off if another tool reads or exports your world.",
            "core.restyle", "Gives the game's own windows the CyriBex look. Off puts the game's look back exactly.",
            "core.title_menu", "Draws the title screen's menu in the CyriBex look.",
            "core.title_party", "Shows up to four of your recent characters at the campfire on the title screen.",
            "core.whats_new_seen", "The last version whose release notes you opened. After an update the mark beside the Changelog button is lit until you open them.",
            "dev.*", "A sample row for testing how the server's settings reach players. It changes nothing in the game.",
            "cheats.window", "Opens item giving, item drops, Heal, Repair, Clear ground items and Return for solo players, hosts and admins.",
            "cheats.trash_anything", "The inventory's trash slot also destroys worn and quest items. Works for solo players, hosts and admins.",
            "cheats.delete_tool", "While on, the delete key removes what the crosshair points at. Works for solo players, hosts and admins.",
            "cheats.delete_key", "Deletes the item, building piece, plant or creature under the crosshair, within reach, while Delete tool is on.",
            "cheats.boat_wind", "While you steer a boat, the wind always blows from behind it.",
            "cheats.flags_tab", "Shows active cheat chips centered under the compass, below its pin-distance line, including stamina options and the current loot multiplier.",
            "cheats.loot", "Multiplies what you pick up, except caught fish.",
            "cheats.loot_amount", "How many times each pickup is multiplied.",
            "cheats.loot_never", "Items that are never multiplied. Use the game's internal item names with commas between them, such as Wood, Stone.",
            "cheats.god", "Turns the game's god mode on or off: nothing can hurt you.",
            "cheats.ghost", "Turns the game's ghost mode on or off: creatures do not notice you.",
            "cheats.fly", "Turns the game's free flight on or off.",
            "cheats.noclip", "Move through terrain, rocks, trees, pieces, doors and creatures with the fly controls. It ends when you turn it off, die, teleport or leave the world.",
            "cheats.nocost", "Building takes no materials.",
            "cheats.no_carry", "Removes overweight movement penalties. Your carried weight still displays.",
            "cheats.no_durability", "Equipped and used gear keeps its current durability. Does not repair damaged gear.",
            "cheats.one_hit_kill", "Every damaging hit you land on a creature kills it, bosses included. Players, trees, rocks and pieces keep normal damage.",
            "cheats.safe_stamina", "While no hostile creature is near, running, jumping, sneaking, attacking and building cost no stamina. Swimming keeps its native stamina cost.",
            "cheats.safe_radius", "How far away the nearest hostile creature must be, in meters.",
            "cheats.safe_sprint", "Running costs no stamina while it is safe.",
            "cheats.safe_jump", "Jumping costs no stamina while it is safe.",
            "cheats.safe_build", "Building costs no stamina while it is safe.",
            "cheats.safe_attack", "Attacks cost no stamina while it is safe.",
            "cheats.safe_sneak", "Sneaking costs no stamina while it is safe.",
            "cheats.safe_encumbered", "Carrying too much still leaves these actions free while it is safe.",
            "cheats.safe_ignored", "Creatures that do not count as hostile. Use the game's internal creature names with commas between them, such as Deer, Boar.",
            "cheats.unmarked", "Clears cheat marks from everyone's carried items and from the world's items, building pieces, stations and chests, starting right away.",
            "cheats.unmarked_live", "Clears new world marks while playing. Carried items are still cleared when this is off.",
            "cheats.unmarked_round_minutes", "How often the whole world is gone through again, in minutes.",
            "cheats.unmarked_report_only", "Only counts and reports what carries a mark. Nothing is changed.",
            "cheats.unmarked_flag_impossible", "Reports items that cannot be had in normal play.",
            "cheats.unmarked_remove_debug", "Removes the game's developer items wherever they are found.",
            "cheats.unmarked_extra_items", "More items to remove along with the developer items. Use the game's internal item names, spelled exactly, with commas between them (64 at most).",
            "cheats.unmarked_log_each", "Logs every world object and carried item cleaned.",
            "cheats.unmarked_notify", "Tells players in a short notice when marks were cleared.",
            "crafting.auto_doors", "Doors open as you walk up to them and close once you have left.",
            "crafting.auto_doors_range", "How near you must be for a door to open, in meters.",
            "crafting.automation_master", "Feeds smelters, furnaces, kilns, cooking stations, ovens and fermenters from chests, including fuel added to torches, hearths and campfires. Gates output storage too.",
            "crafting.automation_chests", "Crafting and building also use the materials in chests near you.",
            "crafting.automation_chest_range", "How far from you a chest can be and still be used for crafting, building, To chests and Restock, in meters (5 to 64).",
            "crafting.automation_station_range", "How far from you stations are listed, and how far each station reaches for chests to fill from and store output in, in meters.",
            "crafting.automation_output", "Everything a station makes goes into a chest near it, cooked food and drink included. Otherwise finished food and drink stay on the station.",
            "crafting.automation_panel", "Opens the automation window with nearby station contents, progress, Actions and global switches.",
            "crafting.crafting_panel", "Adds search, batch amounts, chest counts and the Recycle and Enchant tabs to the crafting window.",
            "crafting.recycle_confirm", "Recycle asks for a second press before it runs. Worn and action bar items always ask.",
            "crafting.everlit", "Torches and fires stay lit without fuel and burn none of the fuel that is in them.",
            "crafting.everlit_scope", "What Everlit keeps lit: torches, fires, hot tubs, ovens, refineries and frost foundries, or only torches, or only fires.",
            "crafting.everlit_leave", "Torches and fires Everlit never keeps lit. Use the game's internal piece names with commas between them.",
            "crafting.everlit_ward_only", "Everlit keeps only what stands inside a ward.",
            "crafting.everlit_smoke_choke", "A fire kept lit by Everlit still goes out when its smoke cannot escape.",
            "crafting.everlit_diagnostics", "Writes what Everlit does with each torch and fire to the log.",
            "crafting.everlit_smelters", "Everlit keeps smelters running without fuel.",
            "crafting.everlit_blast_furnaces", "Everlit keeps blast furnaces running without fuel.",
            "crafting.everlit_shields", "Everlit keeps shield generators running without fuel.",
            "crafting.everlit_torches_capacity", "How much fuel a torch holds. Native leaves the game's own amount.",
            "crafting.everlit_fires_capacity", "How much fuel a fire holds. Native leaves the game's own amount.",
            "crafting.everlit_hot_tubs_capacity", "How much fuel a hot tub holds. Native leaves the game's own amount.",
            "crafting.everlit_ovens_capacity", "How much fuel an oven holds. Native leaves the game's own amount.",
            "crafting.everlit_refineries_capacity", "How much fuel an eitr refinery holds. Native uses the game's capacity multiplied by Stack multiplier.",
            "crafting.everlit_smelters_capacity", "How much fuel a smelter holds. Native uses the game's capacity multiplied by Stack multiplier.",
            "crafting.everlit_blast_furnaces_capacity", "How much fuel a blast furnace holds. Native uses the game's capacity multiplied by Stack multiplier.",
            "crafting.everlit_shields_capacity", "How much fuel a shield generator holds. Native leaves the game's own amount.",
            "crafting.everlit_frost_foundries_capacity", "How much fuel a frost foundry holds. Native leaves the game's own amount.",
            "crafting.floor_roof", "An overhead floor shelters beds, fires, stations and fermenters. Fires and smelters can stand on floors, and floors take no rain wear.",
            "crafting.hammer_sort", "The order of the pieces in the hammer's menu: the game's own, by name, by material or by crafting station.",
            "crafting.nearby_repair", "Shift and click with the hammer repairs every piece in range, not only the one you point at.",
            "crafting.repair_radius", "How far that repair reaches, in meters.",
            "crafting.recycle_return_share", "The share of an item's materials that recycling gives back, in percent.",
            "crafting.station_reach", "Multiplies how far you can stand from a crafting station and still use it. 1 is the game's own reach.",
            "crafting.build_camera_range", "How far the build camera can fly from you, in meters. It stops at that distance.",
            "crafting.build_camera_key", "While the hammer, hoe or cultivator is out, flies the camera on the movement keys and builds anywhere inside the workbench radius. Press it again to put the camera back.",
            "creatures.boss_order", "Bosses must be beaten in order the first time on a world.",
            "creatures.boss_altar_choice", "Shows the boss's next aspects on its altar, shifting every 15 seconds until summoning locks them in. Aspects per boss must be 1 or more.",
            "creatures.boss_repeat_stars", "A boss shows one star for every time it has been defeated before.",
            "creatures.boss_aspects", "Bosses fight with aspects: extra abilities that change the fight. A boss already summoned keeps its aspects.",
            "creatures.boss_aspect_picker", "Choose which boss aspects can roll; each switch keeps its saved value and server policy. A boss already summoned keeps its aspects.",
            "creatures.boss_aspect_slots", "How many aspects each boss has. A boss already summoned keeps its aspects.",
            "creatures.boss_aspect_*", "Lets bosses have the aspect named here. A boss already summoned keeps its aspects.",
            "creatures.boss_aspect_earthshaker", "Every 18 seconds the boss stomps, knocking down grounded players within 8 meters for one second. A boss already summoned keeps its aspects.",
            "creatures.boss_aspect_sundering", "Blocking this boss costs twice the stamina and wears shields three times as fast. A boss already summoned keeps its aspects.",
            "creatures.boss_aspect_draining", "Each hit the boss lands drains stamina equal to half the damage dealt. A boss already summoned keeps its aspects.",
            "creatures.boss_aspect_deaththroes", "On death the boss glows for two seconds, then bursts within 8 meters, hitting players for at most half their maximum health. A boss already summoned keeps its aspects.",
            "creatures.boss_aspect_boneplated", "The boss takes 40 percent less slash and pierce damage and 40 percent more blunt damage. A boss already summoned keeps its aspects.",
            "creatures.boss_aspect_steadfast", "No single hit can take more than 5 percent of the boss's maximum health. A boss already summoned keeps its aspects.",
            "creatures.boss_aspect_unshakable", "The boss cannot be staggered or knocked back. A boss already summoned keeps its aspects.",
            "creatures.boss_aspect_devourer", "The boss heals 10 percent of its maximum health when a creature dies within 15 meters. A boss already summoned keeps its aspects.",
            "creatures.boss_aspect_wintry", "Engaged bosses make players within 30 meters Cold and Wet unless they stand near a fire. A boss already summoned keeps its aspects.",
            "creatures.boss_aspect_hexing", "Every 20 seconds the boss curses one player for eight seconds, halving stamina regeneration. A boss already summoned keeps its aspects.",
            "creatures.boss_aspect_warcaller", "Creatures within 30 meters join the fight, deal 20 percent more damage and move 15 percent faster. A boss already summoned keeps its aspects.",
            "creatures.boss_aspect_embertrail", "The boss leaves ground burning for four seconds in its biome's element as it walks. A boss already summoned keeps its aspects.",
            "creatures.boss_damage_board", "Tracks each player's boss damage and shows the results after the boss dies.",
            "creatures.boss_hints", "Traders and the forge give a hint about the next boss the world has not defeated.",
            "creatures.boss_loot_every_player", "When a boss dies, every player near enough gets a full set of its drops.",
            "creatures.lurker_moves", "The Coffer Lurker bites with its lid and rattles while it waits.",
            "creatures.compendium_key", "Opens and closes the creature compendium.",
            "creatures.example_*", "Lets the sample creature named here spawn in the world. Creatures already in the world stay.",
            "creatures.ossuary_*", "Lets the creature named here spawn in the world. Creatures already in the world stay.",
            "creatures.crypt_headsman", "Lets the Crypt Headsman spawn in the world. Creatures already in the world stay.",
            "creatures.greydwarf_stonecaster", "Lets the Greydwarf Stonecaster spawn in the world. Creatures already in the world stay.",
            "creatures.rimehide_jotun", "Lets the Rimehide Jotun spawn in the world. Creatures already in the world stay.",
            "creatures.coffer_lurker", "Lets the Coffer Lurker spawn in the world. Creatures already in the world stay.",
            "creatures.abyssal_tendriler", "Lets the Abyssal Tendriler spawn in the world. Creatures already in the world stay.",
            "creatures.loot_rules_data", "The loot rules the server sends to its players. The server fills it in; leave it as it is.",
            "creatures.attack_warnings", "The Headsman, Jotun and Tendriler show a warning before their special attacks. Off hides only the warning; the special attacks still happen.",
            "creatures.damage_numbers", "Shows floating numbers for the damage you deal and the healing you get.",
            "creatures.elites", "Some creatures spawn as elites: stronger, with stars and mutations. Creatures already in the world keep their level.",
            "creatures.elite_chance", "The chance that a creature spawns as an elite, in percent; only Custom uses this slider; presets set their own chance. Creatures already in the world keep their level.",
            "creatures.elite_preset", "How often elites appear and how high their levels go; Custom uses the weights and mutation count under Advanced. Creatures already in the world keep their level.",
            "creatures.elite_max_level", "The highest level an elite can spawn at on Custom difficulty; presets set their own cap. Creatures already in the world keep their level.",
            "creatures.elite_world_tiers", "The highest elite level starts low and rises as the world defeats its bosses. Creatures already in the world keep their level.",
            "creatures.elite_star_standdown", "When another mod already sets creature levels, elite levels stop adding health, damage and drops and leave its stars on the bar. Mutations still roll.",
            "creatures.elite_custom_weights", "For the Custom difficulty: how likely each elite level from 1 to 8 is, as up to eight whole numbers with commas between them. Creatures already in the world keep their level.",
            "creatures.elite_custom_mutations", "For the Custom difficulty: how many mutations elites carry, in percent of the usual number. Creatures already in the world keep their level.",
            "creatures.elite_health_step", "How much of its own health each elite level adds. At 1, level 1 has twice the health, level 2 three times, and level 3 four times.",
            "creatures.elite_defense_step", "How much less of a hit an elite takes per level, in percent: 15 leaves 85% at level 1, 70% at level 2 and 55% at level 3. Tames, bosses and a deferred level mod are skipped.",
            "creatures.elite_damage_step", "How much damage each elite level adds, as a part of the creature's own damage: 0.25 is a quarter more per level. Creatures already in the world keep their level.",
            "creatures.elite_drop_step", "How much each elite level adds to what the creature drops: 1 is one more set of drops per level. Creatures already in the world keep their level.",
            "creatures.elite_tame_inherit", "The young of a tamed elite are elite too.",
            "creatures.headsman_moves", "The Crypt Headsman uses his own moves, such as the axe throw.",
            "creatures.headsman_rise", "When the Crypt Headsman's axe lands, it can raise short-lived fighters near the spot. Headsman moves must be on.",
            "creatures.horde_spawns", "Creatures spawn in larger groups, and each one is weaker to match.",
            "creatures.horde_multiplier", "How many times larger a horde is than a normal spawn.",
            "creatures.effect_density", "How many of the mutations' particle effects are drawn on your screen.",
            "creatures.nameplate_mutations", "Shows group-colored mutation names above an elite's name. Mutation effects are listed in the Compendium.",
            "creatures.frost_shell", "The Rimehide Jotun grows frost plates that cut physical damage. Fire and lightning break them.",
            "creatures.jotun_slam", "The Rimehide Jotun uses its ground slam.",
            "dungeons.respawn_camps", "Camp and village creatures come back after the camp is next seen empty. They return only when no player-built piece is nearby, no player is within 20 m, and the game's own spawn conditions pass.",
            "dungeons.respawn_camp_days", "How many in-game day boundaries a camp waits after it is next seen empty. New configs use 10 days; saved values stay unchanged.",
            "dungeons.respawn_dungeons", "Dungeon creatures come back after the configured wait, only while nobody is inside that dungeon, no player-built piece is nearby, no player is within 20 m, and the game's own spawn conditions pass.",
            "dungeons.respawn_dungeon_days", "How many in-game day boundaries a dungeon waits after it is next seen empty.",
            "dungeons.respawn_guard", "Creatures do not come back this near a player-built piece or a player base, in meters.",
            "dungeons.chest_refill", "World loot chests refill after the configured wait. Dungeon chests wait while any player is inside that same dungeon.",
            "dungeons.chest_days", "How many in-game day boundaries an emptied chest waits before it fills again.",
            "dungeons.reset_layouts", "Eligible generated dungeons get a new layout after the configured wait, once players and their belongings are clear.",
            "dungeons.reset_all", "Admins can mark every eligible dungeon due and reset them one at a time.",
            "dungeons.reset_days", "How many in-game day boundaries a dungeon waits after its layout was first tracked or last reset.",
            "equipment.bow_preset", "Balanced makes bows cheaper and quicker to draw, with faster and straighter arrows. Hardcore does the opposite and lowers damage.",
            "equipment.crossbow_preset", "Balanced makes crossbows cheaper and quicker to reload, with faster and straighter bolts. Hardcore does the opposite and lowers damage.",
            "equipment.bomb_preset", "Balanced makes bombs cheaper to throw, with a faster, straighter throw and a wider blast. Hardcore does the opposite.",
            "equipment.attack_overrides", "Applies the bow, crossbow and bomb presets and the changes in the server's attack file. Off leaves every weapon attack as the game made it.",
            "equipment.attack_overrides_data", "The attack changes the server sends to its players. The server fills it in; leave it as it is.",
            "equipment.compare_tooltip", "An item's tooltip, and a recipe in the crafting window, compares it with what you wear in the same slot, or the best item of its kind in your bag.",
            "equipment.dual_wield", "A second one-handed weapon can be held in the off hand.",
            "equipment.special_arrows", "Adds the ember, thunder, bramble and whistling arrows.",
            "equipment.fist_shields", "A shield can be held together with a fist weapon.",
            "equipment.bonuses", "Gear rolls bonuses with rarity, including CyriBex equipment. Weapons, armor, shields, bows, capes, packs, trinkets and tools qualify, and each class rolls from its own pool.",
            "equipment.catalog_recipes", "Adds the recipes for the new CyriBex equipment.",
            "equipment.loot_glow", "Dropped gear with a rarity glows softly on the ground. Rare and better drops stand under a pillar of light, and Legendary and better drops show a floating name.",
            "equipment.secondary_moves", "Weapons have their own special moves on the secondary attack.",
            "equipment.quickstep", "Dodging becomes a quick step: 2.5 meters for 70% of the stamina, and you are safe only during the step.",
            "equipment.rarity", "World boss pairs unlock tiers in order: Eikthyr + Elder Uncommon, Bonemass + Moder Rare, Yagluth + Queen Legendary, then Fader Mythic; Common needs none and Enchant Ascend uses the same cap.",
            "equipment.rarity_craft_chance", "The base chance, in percent, that a fresh craft gains rarity or a world chest holds a rarity item. Upgrades keep their existing rarity.",
            "equipment.rarity_craft_per_boss", "Adds percentage points to crafting and world-chest rarity per native boss defeated in this world. Personal boss history never counts.",
            "equipment.rarity_creature_chance", "The base chance, in percent, that an eligible creature drops rarity gear. One star doubles the chance and two stars triple it.",
            "equipment.rarity_creature_per_boss", "Adds percentage points per native boss defeated in this world before the creature's star multiplier.",
            "equipment.rarity_stat_*", "What the tier multiplies damage, armor and block by.",
            "equipment.rarity_durability_*", "What the tier multiplies durability by.",
            "equipment.rarity_elite_drop_chance", "The chance that an elite creature drops a Legendary weapon or armor piece from its biome, in percent.",
            "equipment.rarity_boss_drop_chance", "The chance that a boss drops a Mythic piece, in percent.",
            "equipment.rarity_endgame_drop_chance", "The chance that an end-game boss drops an Ascendant piece, in percent.",
            "equipment.rarity_endgame_bosses", "The bosses that count as end-game, as a list of their names with commas between them. The Frozen King rolls on its final phase only.",
            "equipment.rarity_frames", "Item slots show a frame in the color of the item's rarity.",
            "equipment.running_equip", "You can equip and unequip while running without slowing down.",
            "equipment.secondary_attacks", "A weapon without a secondary attack gets one borrowed from a similar weapon.",
            "equipment.secondary_stamina", "Multiplies the stamina a secondary attack costs. 1 is normal.",
            "equipment.secondary_cooldown", "Multiplies the wait between secondary attacks. 1 is normal and 0 removes it.",
            "equipment.sockets", "Rarity gear has sockets for gems, including capes, packs, trinkets and tools. Gems can be returned intact or fused three-to-one at a station.",
            "equipment.gem_elite_drop_chance", "The chance that an elite creature drops a gem, in percent.",
            "equipment.gem_boss_drop_chance", "The chance that a boss drops a gem, in percent.",
            "equipment.gem_chest_chance", "The first player to open an eligible world chest has this percent chance to find a gem. Each chest rolls once.",
            "equipment.gem_creature_drop_chance", "The percent chance that an eligible non-elite creature drops a gem. One star doubles the chance and two stars triple it.",
            "equipment.next_spell_key", "Switches to the next spell you have learned.",
            "equipment.summon_preset", "Balanced gives summons more levels, time, numbers, damage and a shield; Hardcore gives fewer levels, less time and fewer summons. The next cast uses this.",
            "equipment.summon_quality", "Extra levels for summoned creatures, on top of the preset; summons never go above level 6. The next cast uses this.",
            "equipment.summon_lifetime", "How long summons last and how far they may stray from you, in percent of the preset; Hardcore never lets them last over five minutes. The next cast uses this.",
            "equipment.summon_limit", "How many creatures can be summoned at once, in percent of the preset, rounded to whole creatures. The next cast uses this.",
            "equipment.summon_empower", "Extra summon damage at Blood Magic 100, added to the preset's bonus; lower skill gives less. The next cast uses this.",
            "equipment.summon_shield", "Extra shield for new summons, in percent of their health, added to the preset's shield. The next cast uses this.",
            "equipment.trinkets", "Adds trinkets, worn in a slot of their own.",
            "equipment.warm_torch", "A lit torch in your hand keeps you warm in cold weather.",
            "equipment.warm_torch_freezing", "What a torch does in freezing weather: Cold leaves you only cold, Off leaves you freezing.",
            "equipment.water_gear", "Your weapons and tools stay in your hands while you swim.",
            "equipment.chest_item_chance", "Chance per world loot chest fill, including Dungeons refills, to add one plain CyriBex item of that biome's material tier; excludes player-built chests. 0 disables it.",
            "farming.area_harvest", "Alt-interact picks nearby ready plants, stones, branches and other pickables. Plain Use picks one.",
            "farming.harvest_radius", "How far around the pickable or beehive the harvest reaches, in meters.",
            "farming.harvest_style", "Same kind picks matching pickables. All crops widens a crop harvest to every ripe crop; other pickables stay the same kind.",
            "farming.plant_return", "The cultivator removes native crops and saplings, returning the selected percent of each material rounded down. Wild plants return zero unless Wild plant return is on.",
            "farming.plant_return_percent", "Percent of each planting material returned, rounded down; one seed returns zero below 100%.",
            "farming.plant_return_wild", "Removing a planted wild plant with the cultivator also returns its planting cost. A plant that was placed ripe returns nothing.",
            "farming.debris_clear", "Clears picked, non-regrowing remains owned by your game when cultivating or removing a plant.",
            "farming.terrain_brush_size", "How many spots wide the hoe's level, raise, path and paved ground pieces work. 1 is the normal single spot; each extra spot costs the same stamina, wear and materials as the first.",
            "farming.terrain_brush_shape", "Square fills the whole brush; Round trims its corners.",
            "farming.hoe_clears_obstacles", "Leveling or raising ground with the hoe also breaks trees, stumps and logs that the weakest tool breaks, with their usual drops. Rocks, ore and pieces stay.",
            "farming.giant_crop_chance", "Chance, in percent, that a planted crop grows into a giant: 40% bigger and three times the yield. Rolled once when it grows; 0 turns giants off.",
            "farming.plant_grid", "Change Rows and Columns beside the cultivator recipe; 1 by 1 plants one; the default is 5 by 5. The grid follows the ghost's rotation.",
            "farming.plant_rows", "How many rows the planting grid has.",
            "farming.plant_columns", "How many columns the planting grid has.",
            "farming.plant_whole_grid", "Nothing is planted unless every cell of the grid can be planted.",
            "farming.plant_snap", "Aligns the planting anchor with nearby plants of the same kind, or crops of the same spacing, on the nearest free spot. Hold the alternative placement key beside a lone plant to turn freely around it.",
            "farming.plant_world_grid", "With nothing nearby to snap to, the plant goes onto a fixed grid of the world for its heading and spacing. Fields planted apart then line up with each other.",
            "farming.plant_replant", "After a planted crop is harvested, replants the same crop only after paying its seeds. Uses nearby chests when Crafting allows it; ward and build rules apply.",
            "farming.plant_replant_style", "Harvested crop replants what was picked. Selected crop replants the crop last chosen in the cultivator menu, or the picked crop when none was chosen.",
            "farming.plant_spread", "Adds a small offset and a slight lean to each plant, with extra spacing so neighbors keep their grow space. Preview and placement use the same offsets.",
            "farming.plant_rotation", "Gives each planted crop a random yaw. Does not rotate the grid heading.",
            "farming.plant_rows_up_key", "Increases saved Rows while a cultivator plant is selected and no window or text field is active. Default: Right Ctrl + Up.",
            "farming.plant_rows_down_key", "Decreases saved Rows while a cultivator plant is selected and no window or text field is active. Default: Right Ctrl + Down.",
            "farming.plant_columns_up_key", "Increases saved Columns while a cultivator plant is selected and no window or text field is active. Default: Right Ctrl + Right.",
            "farming.plant_columns_down_key", "Decreases saved Columns while a cultivator plant is selected and no window or text field is active. Default: Right Ctrl + Left.",
            "farming.plant_pad_rows_up_key", "Increases saved Rows while planting; default LB + D-pad Up. Arrow + JoystickButton4 represents LB + that D-pad direction.",
            "farming.plant_pad_rows_down_key", "Decreases saved Rows while planting; default LB + D-pad Down. Arrow + JoystickButton4 represents LB + that D-pad direction.",
            "farming.plant_pad_columns_up_key", "Increases saved Columns while planting; default LB + D-pad Right. Arrow + JoystickButton4 represents LB + that D-pad direction.",
            "farming.plant_pad_columns_down_key", "Decreases saved Columns while planting; default LB + D-pad Left. Arrow + JoystickButton4 represents LB + that D-pad direction.",
            "farming.plant_grid_key", "Toggles grid planting while a cultivator plant is selected. F4 leaves F8 for CyriBex settings, F7 for the compendium and F9 for native controls.",
            "farming.plant_snap_key", "Toggles grid snapping while a cultivator plant is selected. Default: F10.",
            "farming.plant_replant_key", "Toggles paid replanting while a cultivator plant is selected; default F6. Harvesting still works after putting the cultivator away.",
            "farming.plant_spread_key", "Toggles random positional spread while a cultivator plant is selected. Default: Left Shift + F6.",
            "farming.plant_rotation_key", "Toggles random yaw while a cultivator plant is selected. Default: Left Shift + F10.",
            "farming.plant_names", "Your names for plants, as plant=name pairs with commas between them. An empty list leaves the item's own name.",
            "farming.plant_descriptions", "Your descriptions for plants, as plant=description pairs with commas between them.",
            "farming.plant_tuning", "Master for per-plant numbers and global growth switches; Off restores native values and checks without deleting choices. Explicit plant overrides win over global defaults.",
            "farming.plant_costs", "What each plant costs to place, as plant=amount pairs with commas between them.",
            "farming.plant_yields", "What each plant gives when harvested, as plant=amount pairs with commas between them.",
            "farming.plant_grow_radius", "The room each plant needs around it, as plant=meters pairs with commas between them.",
            "farming.plant_grown_scale", "How large each plant grows, as plant=size pairs with commas between them.",
            "farming.plant_grow_time", "How long each crop or sapling takes to grow, or each planted wild plant to grow back, as plant=minutes pairs with commas between them.",
            "farming.plant_biomes", "Where each plant may grow, as pairs such as plant=Meadows|Mountain with commas between them.",
            "farming.plant_cultivated", "Which plants skip the cultivated ground check, as name=off pairs with commas between them. name=on keeps the game's own check.",
            "farming.plant_sunlight", "Which plants skip the open sky check, as name=off pairs with commas between them. name=on keeps the game's own check.",
            "farming.plant_space", "Which plants skip the free room check, as name=off pairs with commas between them. name=on keeps the game's own check.",
            "farming.plant_any_biome", "While Plant tuning is on, plants grow in every biome unless a plant has an explicit biome override.",
            "farming.plant_any_ground", "While Plant tuning is on, plants need no cultivated ground unless a plant has an explicit ground override.",
            "farming.plant_any_sun", "While Plant tuning is on, plants grow under roofs unless a plant explicitly requires sunlight.",
            "farming.plant_any_space", "While Plant tuning is on, plants skip grow-space checks unless a plant explicitly requires space.",
            "farming.plant_picker", "Search by display or internal name, edit supported values, or reset one plant without changing others. Invalid overrides appear in their rows.",
            "farming.plant_everything", "The cultivator can plant wild plants, such as berry bushes and mushrooms.",
            "farming.plant_spacing", "Meters between planted wild plants, in a grid and side by side. Auto gives each kind its own spacing from its size.",
            "farming.plant_regrow", "A wild plant you place starts empty and has to grow before its first harvest.",
            "farming.planted_regrow_minutes", "Minutes for crops and saplings to grow and for planted edible plants to grow back. Per-plant times take priority.",
            "farming.plant_group_*", "Lets the cultivator plant the group of plants named here.",
            "inventory.auto_equip", "Armor or a utility item you pick up is put on when its slot is empty. A one-handed weapon also brings up a carried shield when your other hand is empty.",
            "inventory.base_carry_weight", "How much you can carry before you are slowed, before worn gear and effects add to it. 300 is the game's own value.",
            "inventory.stack_multiplier", "Multiplies item stack sizes and the input and fuel capacity of smelter-type stations with CyriBex Crafting. Listed items use the size in config/CyriBex/inventory/stacks.json.",
            "inventory.portal_all_items", "Ore, metal and the other items the game keeps out of portals go through them.",
            "inventory.chest_preview", "Pointing at a chest shows what is inside it without opening it.",
            "inventory.chest_range", "How far from you a chest can be and still be used for crafting, building, To chests and Restock, in meters (5 to 64).",
            "inventory.chest_columns", "Width of every built chest, 3 to 8 columns; no chest is narrower than its own size. Applies to every chest at once; a larger chest shrinks when it is opened and drops what no longer fits at your feet.",
            "inventory.chest_rows", "Height of every built chest, 2 to 8 rows; no chest is shorter than its own size. Applies to every chest at once; a larger chest shrinks when it is opened and drops what no longer fits at your feet.",
            "inventory.chest_share", "More than one player can use the same chest at the same time.",
            "inventory.sort_chests_on_close", "Sorts and merges a chest when you close it. Your own preference, off by default; other players choose for themselves.",
            "inventory.drop_needs_ctrl", "An item is dropped on the ground only while the drop key is held, so a slip of the mouse drops nothing.",
            "inventory.trash_confirm", "Asks before the trash destroys an item. Off destroys a dropped item at once.",
            "inventory.trash_key", "Destroys the item picked up on the pointer, or the whole stack under it in your bag or action bar, as the trash does. Worn and quest items are kept.",
            "inventory.drop_key", "Hold it while you move an item out of the inventory to drop it. Used while Safe item move is on.",
            "inventory.equipment_panel", "Shows what you wear in a panel of its own, one slot per kind of gear.",
            "inventory.backpacks", "Allows crafting and wearing packs for extra bag rows and carry weight. Turning off takes the pack off if its contents fit in the bag.",
            "inventory.bag_rows", "Inventory height, 4 to 8 rows including the action bar. A row that holds an item is kept when shrinking.",
            "inventory.food_slots", "Food cells in the inventory and HUD, 1 to 5 (default 3); eating keeps the game's limit. Removed items return to the bag or stay reachable until space is free.",
            "inventory.food_slot_*", "Eats the food in that cell, with the same checks, animation and cooldown as using it from the bag.",
            "inventory.mead_slot_*", "Drinks the mead in that cell, with the same checks, animation and cooldown as using it from the bag.",
            "inventory.ammo_slot_*", "Selects that cell's ammo for the bow or crossbow you have out, the same as right-clicking the cell.",
            "inventory.mead_slots", "Mead cells in the inventory and HUD, 1 to 5 (default 3). Removed items return to the bag or stay reachable until space is free.",
            "inventory.ammo_slots", "Ammo cells in the inventory and beside the wear panel, 1 to 5 (default 3). Removed items return to the bag or stay reachable until space is free.",
            "inventory.keep_on_death", "Nothing follows world rules; Worn and action bar keeps worn gear and the top row; Everything keeps all items without a grave. Skills and food still follow world rules.",
            "inventory.dedicated_slots", "On the inventory screen, food, mead and ammo use the cells of the equipment window.",
            "inventory.utility_slots", "How many utility items you can wear at once. Each one counts as worn.",
            "inventory.store_key", "Puts what you carry into nearby chests that already hold the same item. Worn and hotbar items stay with you.",
            "inventory.pickup", "Loose items near you glide to you and are picked up when they fit in your inventory.",
            "inventory.pickup_radius", "How near a loose item must be to be picked up, in meters.",
            "inventory.pickup_budget", "The most items taken in one frame; lower is easier on a slow computer.",
            "inventory.pickup_key", "Turns auto pickup on and off.",
            "skills.passive_powers", "The Forsaken powers you have attuned work all the time, with the mastery bonuses you have earned.",
            "skills.passive_kill_range", "How near you must be when a boss dies to be counted in the kill, in meters.",
            "skills.attune_limit", "How many passive powers can be active at once.",
            "skills.grant_all_powers", "Gives your character every boss power and keeps the mastery you earned. Available in solo play and to hosts and admins.",
            "skills.reset_progression", "Clears this character's boss mastery, attunement and kill receipts after you confirm. Available in solo play and to hosts and admins.",
            "skills.show_skill_gains", "Shows a row when a skill reaches a new level. The game's level-up message stays.",
            "skills.catch_up", "A skill below its highest level trains twice as fast until it is back there. Death still takes the game's own share.",
            "skills.hud_powers", "Lists your passive powers among your effects on the HUD.",
            "skills.progressive_powers", "A Forsaken power grows with every boss defeated beyond the one that grants it.",
            "skills.progressive_effect", "How much stronger a power's effect gets for each further boss, in percent.",
            "skills.progressive_duration", "How much longer a power lasts for each further boss, in percent.",
            "skills.progressive_cooldown", "How much shorter a power's cooldown gets for each further boss, in percent.",
            "skills.skills_screen_key", "Opens the inventory on its achievements page.",
            "skills.skills_screen", "Adds the achievements, trophies and texts tabs to the inventory.",
            "skills.stamina_regen", "How fast stamina comes back, times the game's rate. 1 is the game's own regeneration.",
            "skills.stamina_delay", "How long stamina and eitr wait before they start coming back, times the game's wait. 1 is the game's own delay.",
            "skills.eitr_regen", "How fast eitr comes back, times the game's rate. 1 is the game's own regeneration.",
            "skills.run_stamina", "How much stamina running spends, times the game's cost. 1 is the game's own cost.",
            "skills.jump_stamina", "How much stamina a jump spends, times the game's cost. 1 is the game's own cost.",
            "skills.dodge_stamina", "How much stamina a dodge spends, times the game's cost. 1 is the game's own cost.",
            "skills.swim_stamina", "How much stamina swimming spends, times the game's cost. 1 is the game's own cost.",
            "skills.sneak_stamina", "How much stamina sneaking spends, times the game's cost. 1 is the game's own cost.",
            "skills.block_stamina", "How much stamina blocking spends, times the game's cost. 1 is the game's own cost.",
            "skills.base_health", "Health before food, in health points. The slider rests on the game's own base.",
            "skills.base_stamina", "Stamina before food, in stamina points. The slider rests on the game's own base.",
            "skills.attack_stamina", "How much stamina a weapon attack spends, times the game's cost. 1 is the game's own cost.",
            "skills.tool_stamina", "Stamina multiplier for building and attacks marked as home items by the game, such as hammer or hoe work. 1 is the game's own cost.",
            "skills.food_health", "Food health multiplier, from 0.05 to 3. 1 is the game's own amount.",
            "skills.food_stamina", "How much stamina a food gives, times the game's amount. 1 is the game's own amount.",
            "skills.food_eitr", "How much eitr a food gives, times the game's amount. 1 is the game's own amount.",
            "skills.food_duration", "Food duration multiplier, from 0.05 to 3. 1 is the game's own duration.",
            "skills.food_eat_again", "The share of a food's time still left at which it can be eaten again. 0.5 is halfway, and a higher share means it can be eaten sooner.",
            "skills.food_slots", "How many foods can be eaten at once. 3 is the game's own row, and foods already eaten stay if this is lowered.",
            "travel.map_restyle", "Draws the full map with the CyriBex side panel: search, filters and the list of pins.",
            "travel.map_pin_travel", "Lets players use Go here on visible map pins. The world's portal restrictions apply.",
            "travel.quick_portals", "Scales portal holds with distance, keeping native readiness checks and the fade for loading trips. Fade skip needs a fully loaded destination and five seconds in its reference zone.",
            "travel.portal_shortest_wait", "Minimum wait, or hold after placement on loading trips, in seconds. Capped at the game's hold; loading can take longer.",
            "travel.portal_far_range", "The distance at which portals use the game's full wait, in meters.",
            "travel.portal_travel", "Pick on map opens the map to choose a destination. Tag pairing links portals with matching tags.",
            "travel.portal_management", "Assign portal owners or change portal access as a server admin.",
            "travel.portal_effects", "Scales a portal's fire, its light and its looping hum from 0 to 100 percent. 100 is the game's own look and sound, and 0 hides the fire and mutes the hum while the arch stays.",
            "travel.map_filter_*", "Shows pins of the kind named here on the map.",
            "travel.map_pin_names", "Writes the names of pins on the map.",
            "travel.map_pin_size", "How large pins are drawn on the map, in pixels.",
            "travel.map_pin_hide_zoom", "Hides your ordinary pins once the map is zoomed out past this point; checked-off pins always stay. Lower hides them sooner and 1 never hides them.",
            "travel.pin_clusters", "Pins that overlap on screen are drawn as one badge with a count.",
            "travel.transport_markers", "Shows a portal's tag after you have been near it, and the last place you left a boat or cart you built or used.",
            "travel.clock_24h", "Shows the time as 14:30 rather than 2:30 PM.",
            "world.disconnected_ownership", "When a player leaves, the creatures, boats, carts and open chests their game was running are freed at once, so nothing stays frozen or stuck.",
            "world.dungeon_layers", "The server sends players outside a dungeon less about what is inside it, and players inside less about what is outside.",
            "world.dungeon_layer_prefabs", "Things that are always sent to every player, as a list of names with commas between them.",
            "world.dungeon_layer_hysteresis", "How far past the line between the world and its dungeons something must be before it is held back, in meters.",
            "world.dungeon_layer_grace", "How long everything is still sent after a player goes in or out of a dungeon, in seconds.",
            "world.dungeon_layer_wait", "The longest an update from the other level is held back, in seconds.",
            "world.peer_scheduler", "The server sends each player the changes that matter most to them first.",
            "world.peer_scheduler_wait", "After this many seconds unsent, a change moves up the queue.",
            "world.peer_scheduler_boost", "How much closer, in meters, things count as when they are in a fight, just changed or matter to a player, so they are sent sooner.",
            "world.raid_banner", "Shows a raid's name and the time left under the compass.",
            "world.winter_cold", "In winter you are cold outdoors unless a fire, shelter or warm gear keeps you warm.",
            "world.season_growth", "Crops grow faster or slower with the season, taking twice as long in winter by default.",
            "world.growth_spring", "Multiplies how long crops take to grow in spring. 1 is the game's own time.",
            "world.growth_summer", "Multiplies how long crops take to grow in summer. 1 is the game's own time.",
            "world.growth_fall", "Multiplies how long crops take to grow in fall. 1 is the game's own time.",
            "world.growth_winter", "Multiplies how long crops take to grow in winter. 1 is the game's own time; 2 is the default.",
            "world.season_modifiers", "The season changes production, harvests, fuel use, weather, raids, trader stock and daylight.",
            "world.season_production_speed", "Overrides crop, station, and honey production rates as Season=multiplier pairs. Empty seasons use the built-in profile.",
            "world.season_yield", "How much berries, mushrooms and other pickables give, as Season=multiplier pairs with commas between them.",
            "world.season_fuel_use", "Overrides seasonal fuel burn as Season=multiplier pairs. Empty seasons use the built-in profile.",
            "world.season_weather_weights", "Changes the game's native environment weights by season, as pairs such as Winter=Snow:3 with commas between them. CyriBex weather uses its own built-in seasonal weights.",
            "world.season_raid_chance", "Season=multiplier overrides chance and interval. Empty: spring/summer chance 0.5, fall 0.625, winter 0.375; interval 1.5 times native.",
            "world.season_raid_events", "Which raids can come in each season, as Season=name|name entries with commas between them. -name removes a raid.",
            "world.season_trader_stock", "What traders sell in each season, as Season=item:price entries with commas between them. -item removes an item.",
            "world.season_night_ratio", "Overrides the night-to-daylight ratio as Season=number pairs. Empty seasons use built-in night lengths; day counting stays unchanged.",
            "world.season_light_brightness", "How bright each season is, as Season=number pairs with commas between them. 1 is normal.",
            "world.season_light_tint", "The color of the light in each season, as Season=RRGGBB pairs with commas between them.",
            "world.season_preset", "The name of the season preset file in use. Built-in keeps the values on this page.",
            "world.season_preset_data", "The season preset the server sends to its players. The server fills it in; leave it as it is.",
            "world.seasons", "The world moves through spring, summer, fall and winter. A new season is announced on its first morning.",
            "world.days_per_season", "How long a season lasts, in in-game days.",
            "world.start_season", "The season the world's first day falls in.",
            "world.seasons_sleep_gate", "A new season begins only once the night has been slept through.",
            "world.season_override", "Holds the world in one season. Off lets the seasons run.",
            "world.season_time_left", "How the time left in the season is written: days left, day of the season, days and hours, a countdown, or not at all.",
            "world.send_rate", "Lets the game send more data to other players each second, for smoother play with many players or large bases.",
            "world.send_rate_min", "The lowest rate the game sends at, in bytes per second.",
            "world.send_rate_max", "The highest rate the game sends at, in bytes per second.",
            "world.send_buffer_size", "How much data may wait to be sent, in bytes.",
            "world.zdo_queue_threshold", "How much data may wait for one player before more is held back, in bytes.",
            "world.compression", "Compresses what is sent between players whose games both have it on.",
            "world.compression_threshold", "Only messages larger than this are compressed, in bytes.",
            "world.trophy_auras", "Trophies on item stands give nearby bonuses, strongest per kind and three at most. Status tooltips show the effects; Elder has no aura.",
            "world.trophy_aura_radius", "How near a trophy you must be for its bonus, in meters.",
            "world.unowned_beds", "Sleep in any bed without changing spawn, with native sleep requirements. Alternate use claims an unclaimed bed or sets spawn at your own bed.",
            "world.sleep_percent", "Percent of connected players needed in bed to skip night, rounded up; 100 keeps the native rule. Below 100, players outside beds stay awake.",
            "world.claim_beds_without_roof", "Claiming a bed sets your spawn point without shelter, while sleeping still needs shelter.",
            "world.weather", "Adds seasonal weather per occupied biome with a 10-minute base length and proportional variation; Heatwave never rolls in winter. Shows the applied weather, forecast and countdown.",
            "world.weather_frequency", "Multiplies how often CyriBex weather comes. Default 0.5 leaves about 20 minutes between events; 1 leaves about 10.",
            "world.movement_payload", "Leaves out very small movements until they add up, to save data.",
            "world.visual_tint", "Tints the world in the colors of the season. Spring shows fresh grass, summer a haze, and winter snow and icy water.",
        };

        /// <summary>Every public description, in declaration order.</summary>
        public static IEnumerable<KeyValuePair<string, string>> All
        {
            // Reads the table two entries at a time: each even position holds an id and the next
            // odd position holds its text. The iterator is lazy, so each enumeration walks the
            // array again instead of building a list up front.
            get
            {
                // The i + 1 bound keeps the loop from reading past the end. If the array ever had
                // an odd length, the lone trailing id would be skipped instead of causing an index
                // error. With an even length, each id is paired with the text right after it; for
                // example, indices 0 and 1 give the crafting.craft_speed pair.
                for (var i = 0; i + 1 < Table.Length; i += 2)
                    yield return new KeyValuePair<string, string>(Table[i], Table[i + 1]);
            }
        }

        /// <summary>A key's description is filed under the key itself.</summary>
        public static string KeyId(string keyId) { return "keys." + keyId; }

        /// <summary>The explanation for a setting or key, with limits; null when none.</summary>
        public static string Find(string id)
        {
            // The single-argument form throws away which table key matched and returns only the
            // text. It returns null for a null or empty id and for an id with no entry.
            string line;
            return Find(id, out line);
        }

        /// <summary>The explanation for a setting or key, with limits; null when none.</summary>
        public static string Find(string id, out string line)
        {
            // Cleared first so every early return, including the empty-id and no-match cases,
            // hands the caller a null line. C# also requires an out parameter to be assigned on
            // all paths.
            line = null;
            // Null and empty ids are answered before the caches are touched. They never trigger
            // Index and never reach the dictionary, whose TryGetValue throws on a null key.
            if (string.IsNullOrEmpty(id)) return null;
            // Lazy build: the first lookup pays for splitting the table, and later lookups reuse
            // the caches. Index assigns the dictionary after the prefix list, so testing this one
            // field is enough to know the list exists too.
            if (_exact == null) Index();

            string text;
            // Exact ids win over wildcards. For example, creatures.boss_aspect_wintry returns its
            // own text here even though the creatures.boss_aspect_ prefix would also match it. On
            // an exact hit, the matched line is the id itself.
            if (_exact.TryGetValue(id, out text)) { line = id; return text; }
            // Reached only when no exact entry exists. Because the list is longest first, the
            // first StartsWith hit is the most specific prefix. For example, inventory.mead_slot_2
            // finds inventory.mead_slot_, and line is rebuilt as inventory.mead_slot_* so it
            // equals the table key again.
            foreach (var entry in _prefixes)
                if (id.StartsWith(entry.Key, StringComparison.Ordinal)) { line = entry.Key + "*"; return entry.Value; }
            // Neither an exact key nor any prefix matched. The line stays null, as set at the top
            // of the method.
            return null;
        }

        /// <summary>The explanation as the player reads it: the translation under tip.&lt;line&gt;, the English when it has none yet.</summary>
        public static string Shown(string id)
        {
            // Uses the two-output Find so the translation key follows the table entry that
            // matched, not the raw id. Every id under one wildcard therefore shares a single key;
            // for example, tip.travel.map_filter_* serves every map filter.
            string line;
            var text = Find(id, out line);
            // A missing description comes back as null without calling Lang at all. Otherwise the
            // English table text is passed along with the tip. key as its fallback.
            return text == null ? null : Lang.Derived("tip." + line, text);
        }

        /// <summary>What the participation policy means for a setting right now; null when there is nothing to say.</summary>
        public static string Note(SettingPolicy policy, bool authority, bool serverHasValue, ModulePresence module)
        {
            // Any one of three conditions silences the note: the caller passes authority as true,
            // the server has sent no value for this setting, or the module is not reported as
            // Present. For example, a caller without authority, whose module is present and whose
            // server sent a value for a ServerControlled setting, reaches the switch and gets the
            // server-value sentence.
            if (authority || !serverHasValue || module != ModulePresence.Present) return null;
            // The policy is consulted only after the guard above passes, so it has no effect on
            // any call the guard has already answered with null.
            switch (policy)
            {
                // The two server policies get different sentences. ServerControlled says the
                // server's value applies to every player, while ServerLockable, on the next line,
                // says only that the server can lock it.
                case SettingPolicy.ServerControlled: return Lang.T("core.settings.server_value", "The server's value applies to every player.");
                case SettingPolicy.ServerLockable: return Lang.T("core.settings.server_lock", "The server can lock it for every player.");
                // Every other policy value yields no note, just as the guard cases do.
                default: return null;
            }
        }

        /// <summary>Who the configuration permission lets change the setting; null when there is nothing to say.</summary>
        internal static string PermissionNote(SettingPermission permission, bool protectedTransport)
        {
            // A protected transport takes precedence over the permission value. The same fixed
            // sentence comes back whatever permission is passed, and the Admins or Everyone
            // wording below is never built.
            if (protectedTransport) return Lang.T("core.settings.protected", "Changes require the local host or an authenticated Steam admin.");
            // Only Admins maps to the admins label; every other permission value is described as
            // Everyone.
            var who = permission == SettingPermission.Admins ? Lang.T("core.settings.admins", "Admins") : Lang.T("core.settings.everyone", "Everyone");
            // The chosen label is passed as the argument for the {0} placeholder in the template.
            // In English this gives, for example, Who can change this setting: Admins.
            return Lang.T("core.settings.permission", "Who can change this setting: {0}", who);
        }

        /// <summary>
        /// Splits the flat table into the two lookup caches in one pass. Find calls it lazily. Both
        /// caches are built in local variables and stored in the fields only at the end, so a
        /// partly built cache is never stored.
        /// </summary>
        private static void Index()
        {
            // Ordinal comparison matches the ordinal StartsWith checks in Find: ids are compared
            // character by character, case-sensitive and without culture rules.
            var exact = new Dictionary<string, string>(StringComparer.Ordinal);
            // Holds the prefix entries in table order until the sort below reorders them.
            var prefixes = new List<KeyValuePair<string, string>>();
            // Keys ending in an asterisk become prefixes with the asterisk cut off; for example,
            // dev.* becomes dev. and then matches any id starting with it. All other keys go into
            // the dictionary. Assigning through the indexer means a repeated exact key keeps the
            // text of its last occurrence instead of throwing, as Add would.
            foreach (var pair in All)
                if (pair.Key.EndsWith("*", StringComparison.Ordinal))
                    prefixes.Add(new KeyValuePair<string, string>(pair.Key.Substring(0, pair.Key.Length - 1), pair.Value));
                else exact[pair.Key] = pair.Value;
            // Longest prefixes come first, so if one prefix ever began with another, the more
            // specific one would be checked first in Find. List.Sort keeps no order among equal
            // lengths. That matters only for two identical prefixes, because two different
            // prefixes of the same length cannot both start one id.
            prefixes.Sort((a, b) => b.Key.Length.CompareTo(a.Key.Length));
            // The prefix list is stored before the dictionary because Find tests only the
            // dictionary field for null. Once that field is set, the list Find iterates is already
            // in place.
            _prefixes = prefixes;
            _exact = exact;
        }

        /// <summary>Nearest horizontal origin inside bounds; a too-wide tooltip starts at the minimum.</summary>
        public static float Left(float want, float width, float min, float max)
        {
            // Clamps the wanted x so the right edge stays at or before max, then so the left edge
            // stays at or after min. The min clamp is applied last, so it wins. Example: want 700,
            // width 200 and bounds 0 to 800 give min(700, 600) = 600. With width 900 the
            // right-edge limit is -100, and the outer max brings it back to 0, so the tooltip
            // overflows on the right.
            return Math.Max(min, Math.Min(want, max - width));
        }

        /// <summary>Preferred vertical origin linking the explained area to a visible tooltip.</summary>
        public static float Top(float below, float above, float height, float min, float max)
        {
            // Because y grows upward, top - height is the bottom edge. If a tooltip whose top sits
            // at below still ends at or above min, it goes there. Otherwise it flips so its bottom
            // sits at above, with top = above + height. Either result is capped at max. Example:
            // below 300, height 100 and min 0 give 300; below 50 gives -50, which is under 0, so
            // above + height is used.
            return below - height >= min ? Math.Min(max, below) : Math.Min(max, above + height);
        }

        /// <summary>
        /// A candidate tooltip position given by the top-left corner of its rectangle. As a
        /// readonly struct it is passed and returned by value and cannot change after construction.
        /// </summary>
        public readonly struct TipSpot
        {
            /// <summary>
            /// Left edge x. The right edge is Left plus the tooltip width, which the spot itself
            /// does not carry.
            /// </summary>
            public readonly float Left;
            /// <summary>
            /// Top edge y. With y growing upward, the bottom edge is Top minus the height, as Hits
            /// and Fits compute it.
            /// </summary>
            public readonly float Top;
            /// <summary>
            /// Both fields are set only here. A default TipSpot therefore has its corner at 0, 0.
            /// </summary>
            public TipSpot(float left, float top) { Left = left; Top = top; }
        }

        /// <summary>The leftmost placement resting on the lower bound, its top kept inside the upper bound.</summary>
        public static TipSpot Strip(float width, float height, float minX, float minY, float maxX, float maxY)
        {
            // Sets top to minY + height so the bottom edge rests on minY. A tooltip taller than
            // the bounds is capped at maxY instead and then reaches below minY. Example: minY 0,
            // height 120 and maxY 600 give top 120.
            var top = Math.Min(minY + height, maxY);
            // Calling Left with want equal to minX always yields minX: the inner min cannot exceed
            // minX, and the outer max raises the result back to minX. The strip therefore starts
            // at the left bound even when the tooltip is wider than the bounds.
            return new TipSpot(Left(minX, width, minX, maxX), top);
        }

        /// <summary>A complete clear candidate, rejecting bounds overlap and row overlap.</summary>
        private static bool Clear(float wantLeft, float wantTop, float width, float height,
            float rowLeft, float rowBottom, float rowRight, float rowTop,
            float labelRight, float minX, float minY, float maxX, float maxY, out TipSpot spot)
        {
            // Horizontal clamp first: a left edge beyond the right bound is pulled back until the
            // right edge touches maxX, without going under minX.
            var left = Left(wantLeft, width, minX, maxX);
            // The wanted top is capped at the upper bound before the lower bound is looked at.
            var top = Math.Min(wantTop, maxY);
            // If the capped top would put the bottom edge under minY, the tooltip is lifted to
            // rest on minY, capped again at maxY when it is taller than the bounds. Example:
            // wantTop 100, height 120 and minY 0 give 100 - 120 < 0, so top becomes 120.
            if (top - height < minY) top = Math.Min(minY + height, maxY);
            // The out spot is assigned before the checks, so it holds the adjusted position even
            // when the candidate is rejected. Place ignores it in that case and moves on to its
            // next candidate.
            spot = new TipSpot(left, top);
            // The adjusted spot is rejected if it starts left of the label's right edge, overlaps
            // the row, or still leaves the bounds. After clamping, the bound checks can fail only
            // when the tooltip is wider or taller than the bounds. The 0.01 slack keeps float
            // rounding from rejecting a spot that touches a bound exactly.
            if (left + 0.01f < labelRight || Hits(left, top, width, height, rowLeft, rowBottom, rowRight, rowTop)
                || left < minX - 0.01f || left + width > maxX + 0.01f || top > maxY + 0.01f || top - height < minY - 0.01f) return false;
            // A candidate that gets here lies inside the bounds, right of the label and clear of
            // the row, each within 0.01.
            return true;
        }

        /// <summary>Whether a top-left rectangle overlaps the active row's bounds.</summary>
        public static bool Hits(float left, float top, float width, float height, float rowLeft, float rowBottom, float rowRight, float rowTop)
        { return left < rowRight && left + width > rowLeft && top - height < rowTop && top > rowBottom; }

        /// <summary>A tooltip above, below, or beside the setting's row; anywhere else it would sit over the value being edited.</summary>
        public static bool Fits(TipSpot spot, float width, float height,
            float rowLeft, float rowBottom, float rowRight, float rowTop, float labelRight,
            float minX, float minY, float maxX, float maxY)
        {
            // Makes the same tests as Clear, but on a finished spot, with no clamping and no 0.01
            // slack. A spot exactly on a bound passes, while one a fraction outside fails. Hits
            // uses strict comparisons, so a tooltip that only touches the row along an edge still
            // counts as fitting.
            return spot.Left >= labelRight && spot.Left >= minX && spot.Left + width <= maxX && spot.Top <= maxY && spot.Top - height >= minY
                && !Hits(spot.Left, spot.Top, width, height, rowLeft, rowBottom, rowRight, rowTop);
        }

        /// <summary>The row- and pointer-relative candidates, then the strip, then the upper edge.</summary>
        public static TipSpot Place(bool focus, float width, float height, float pointerX, float pointerY,
            float rowLeft, float rowBottom, float rowRight, float rowTop,
            float labelRight, float minX, float minY, float maxX, float maxY)
        {
            // Negative sizes are treated as zero so the clamping and overlap arithmetic below
            // never works on an inverted rectangle. The two ifs share a line but are independent
            // statements.
            if (width < 0f) width = 0f; if (height < 0f) height = 0f;
            // With focus set, no candidate around the row or pointer is tried. The tooltip goes
            // straight to the strip at the bottom-left of the bounds, without being checked
            // against the row.
            if (focus) return Strip(width, height, minX, minY, maxX, maxY);
            // First choice: right of the whole row, Gap away, with its top level with the row's
            // top. Example: bounds 0 to 1000 by 0 to 600, row 100 to 900 across and 300 to 330
            // high, label ending at 400, tooltip 200 by 120. Then 908 is clamped to 800, and the
            // rectangle 800 to 1000 by 210 to 330 overlaps the row, so this candidate fails.
            if (Clear(rowRight + Gap, rowTop, width, height, rowLeft, rowBottom, rowRight, rowTop, labelRight, minX, minY, maxX, maxY, out var spot)) return spot;
            // The next two candidates start Gap right of the pointer but never left of the label's
            // right edge. In the example, pointer x 500 gives max(508, 400) = 508.
            var beside = Math.Max(pointerX + Gap, labelRight);
            // Second choice: below the row, with its top Gap under the row's bottom. In the
            // example the top is 292 and the rectangle spans 172 to 292 vertically. That is clear
            // of the row's 300 to 330 and inside the bounds, so Place returns 508, 292.
            if (Clear(beside, rowBottom - Gap, width, height, rowLeft, rowBottom, rowRight, rowTop, labelRight, minX, minY, maxX, maxY, out spot)) return spot;
            // Third choice: above the row. The top is set to rowTop + Gap + height so the bottom
            // edge sits Gap above the row's top.
            if (Clear(beside, rowTop + Gap + height, width, height, rowLeft, rowBottom, rowRight, rowTop, labelRight, minX, minY, maxX, maxY, out spot)) return spot;
            // Picks the side of the pointer with more horizontal room: the right side when the
            // space to maxX is at least the space to minX, otherwise ending Gap to the pointer's
            // left. Example: a pointer at 700 in 0 to 1000 has 300 on the right and 700 on the
            // left, so want = 700 - 8 - 200 = 492 for a 200-wide tooltip.
            var want = maxX - pointerX >= pointerX - minX ? pointerX + Gap : pointerX - Gap - width;
            // A left-side choice may start inside the label. If the tooltip still fits starting at
            // the label's right edge, it is moved there. Continuing the example with the label
            // ending at 550: 492 < 550 and 550 + 200 <= 1000, so want becomes 550. If it would not
            // fit, want is left as is and Clear decides.
            if (want < labelRight && labelRight + width <= maxX) want = labelRight;
            // Fourth choice: just below the pointer, with the top Gap under pointerY.
            if (Clear(want, pointerY - Gap, width, height, rowLeft, rowBottom, rowRight, rowTop, labelRight, minX, minY, maxX, maxY, out spot)) return spot;
            // Fifth choice: just above the pointer, with the bottom edge Gap over pointerY.
            if (Clear(want, pointerY + Gap + height, width, height, rowLeft, rowBottom, rowRight, rowTop, labelRight, minX, minY, maxX, maxY, out spot)) return spot;
            // All five candidates failed, so placement falls back to the strip at the bottom-left
            // of the bounds. Unlike the candidates, the strip ignores the label and is judged on
            // the row test alone.
            var strip = Strip(width, height, minX, minY, maxX, maxY);
            // The strip is returned here only if it clears the row. A row lying along the bottom
            // of the bounds sends placement on to the upper edge.
            if (!Hits(strip.Left, strip.Top, width, height, rowLeft, rowBottom, rowRight, rowTop)) return strip;
            // Last alternative: left at minX and top pinned to maxY, so the tooltip hangs from the
            // upper bound.
            var bottom = new TipSpot(Left(minX, width, minX, maxX), maxY);
            // When both fallbacks overlap the row, the strip is returned anyway, so Place always
            // yields a position even when none of them avoids the row.
            return !Hits(bottom.Left, bottom.Top, width, height, rowLeft, rowBottom, rowRight, rowTop) ? bottom : strip;
        }
    }
}
