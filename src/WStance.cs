/*
 * Three stance values, Jaws, Beam and Skull, fixed at 0, 1 and 2.
 */
namespace HerobrineNotRemoved;

internal enum WStance
{
    Jaws = 0,
    Beam = 1,
    Skull = 2,
}
