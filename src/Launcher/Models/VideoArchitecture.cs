/*
 * Ushort-backed enum with explicit codes; _8514A carries an underscore because C# identifiers
 * cannot begin with digits.
 */
namespace Launcher.Models
{
    public enum VideoArchitecture : ushort
    {
        Other = 1,
        Unknown = 2,
        CGA = 3,
        EGA = 4,
        VGA = 5,
        SVGA = 6,
        MDA = 7,
        HGC = 8,
        MCGA = 9,
        _8514A = 10,
        XGA = 11,

        LinearFrameBuffer = 12,

        PC_98 = 0x00A0
    }
}
