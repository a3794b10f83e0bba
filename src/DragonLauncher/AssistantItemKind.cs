/*
 * Lists assistant item categories, with Unknown as the zero and default value.
 */
namespace DragonLauncher;

internal enum AssistantItemKind
{
    Unknown,
    Equipment,
    SoulStone,
    DragonOrb
}
