/*
 * Classifies a target; Unknown is the zero value and default, separate from None.
 */
namespace DragonLauncher;


internal enum V1199TargetKind
{
    Unknown,
    None,
    Player,
    Monster
}
