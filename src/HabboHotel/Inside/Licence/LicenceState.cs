/*
 * Four licence check outcomes; in declaration order they are 0 to 3.
 */
namespace DuckEmulator.HabboHotel.Inside.Licence
{
    enum LicenceState
    {
        NotFound,
        InUse,
        ServerDead,
        Valid
    }
}
