/*
 * Enumerations shared across the UI and book code; only NativeSkinScope pins a value, Window at 0,
 * so reordering members elsewhere changes their underlying integers.
 */
namespace CyriBex.Core
{
    public enum TextRole { Body, List, Meta, Section, ItemName, WindowTitle, Button, CompactButton, Tab, HostTab, Slot, Count, Quality, Subheading, Heading, CardRow, Caption, Value, ValueLarge }

    public enum NativeSkinScope { Window = 0, Chrome, Buttons }

    public enum NativeImageRole { Preserve, Panel, Decoration, Inset, Field }

    public enum RequirementTone { Short, Enough, Other }

    public enum PriceTone { Text, Bad }

    public enum TraderBuyBlock { None, Coins, Room }

    public enum LoadingPhase { Scene, Connecting, Generating, Preparing, Ready, Failed }

    public enum BookKind { Item, Piece, Recipe, Conversion, Creature, Enchantment, Mutation, Preset, Spell }

    public enum SourceKind { Crafted, Conversion, Gathered, Creature }
}
