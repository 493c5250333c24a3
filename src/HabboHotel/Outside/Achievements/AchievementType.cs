/*
 * Achievement categories; in declaration order Social is 0 and Freeze is 8.
 */
namespace DuckEmulator.HabboHotel.Outside.Achievements
{
    enum AchievementType
    {
        Social,
        Identity,
        Games,
        Room_Builder,
        Explore,
        Pets,
        Music,
        BattleBall,
        Freeze
    }
}
