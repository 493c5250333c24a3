namespace DuckEmulator.HabboHotel.Outside.Achievements
{
    /// <summary>
    /// The amount an achievement needs at one level.
    /// </summary>
    class AchievementData
    {
        internal readonly uint AchievementId;
        internal readonly int Level;
        internal readonly int Amout;

        internal AchievementData(uint AchievementId, int Level, int Amount)
        {
            this.AchievementId = AchievementId;
            this.Level = Level;
            this.Amout = Amount;
        }
    }
}
