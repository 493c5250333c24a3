/*
 * Holds one achievement definition: an id, a type, a badge code, a level count, a pixel reward, a
 * multiplier named Doubler and a MultiPlay flag.
 */
using System;
using DuckEmulator.HabboHotel.Outside.Habbos;

namespace DuckEmulator.HabboHotel.Outside.Achievements
{
    class Achievement
    {
        internal readonly uint Id;
        internal AchievementType AchievementType;
        internal string BadgeCode;
        internal int Levels;
        internal double Doubler;
        internal bool MultiPlay = true;
        internal int PixelReward = 100;

        /// <summary>
        /// The initializers on MultiPlay and PixelReward never survive, because this constructor,
        /// the class's only one, overwrites both with its arguments.
        /// </summary>
        internal Achievement(uint Id, AchievementType Type, int Levels, string BadgeCode, bool MultiPlay, int PixelReward, double Doubler)
        {
            this.Id = Id;
            this.AchievementType = Type;
            this.Levels = Levels;
            this.BadgeCode = BadgeCode;
            this.MultiPlay = MultiPlay;
            this.PixelReward = PixelReward;
            this.Doubler = Doubler;
        }
    }
}
