/*
 * Identifies each keystone by a distinct power-of-two value, with None as zero.
 */
namespace Runes
{
    public enum KeystoneType
    {
        None                = 0,
        Conqueror           = 1 << 0,
        LethalTempo         = 1 << 1,
        StormraidersSurge   = 1 << 2,
        Electrocute         = 1 << 3,
        GraspOfTheUndying   = 1 << 4,
        GlacialAugment      = 1 << 5,
    }
}
