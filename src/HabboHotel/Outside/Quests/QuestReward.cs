/*
 * Quest reward kinds; Pixels is the only one, with value 0.
 */
namespace DuckEmulator.HabboHotel.Outside.Quests
{
    enum QuestReward
    {
        Pixels
    }
}
