/*
 * Holds a quest definition (id, category, action text, target amount, reward, reward count and
 * order number), set once by the constructor and exposed read-only. Serialize writes one quest
 * entry with the in-progress flag and progress count supplied by the caller.
 */
using DuckEmulator.HabboHotel.Outside.Messages.Types;

namespace DuckEmulator.HabboHotel.Outside.Quests
{
    class Quest
    {
        private uint fId, fCatId;
        private string fAction;
        private int fAmount;
        private QuestReward fReward;
        private int fRewardCount;
        private int fOrdernum;

        internal uint Id
        {
            get { return fId; }
        }

        internal uint CatId
        {
            get { return fCatId; }
        }

        internal string Action
        {
            get { return fAction; }
        }

        internal int Amount
        {
            get { return fAmount; }
        }

        internal QuestReward Reward
        {
            get { return fReward; }
        }

        internal int RewardCount
        {
            get { return fRewardCount; }
        }

        internal int Ordernum
        {
            get { return fOrdernum; }
        }

        internal Quest(uint Id, uint CatId, string Action, int Amount, QuestReward Reward, int RewardCount, int Ordernum)
        {
            fId = Id;
            fCatId = CatId;
            fAction = Action;
            fAmount = Amount;
            fReward = Reward;
            fRewardCount = RewardCount;
            fOrdernum = Ordernum;
        }

        internal void Serialize(ServerMessage Message, bool InProgress, int ProgressCount)
        {
            Message.AppendUInt(fId);
            Message.AppendBoolean(InProgress);
            // Any action starting with FIND, in any letter case, is sent as FIND_STUFF; other
            // actions are sent as stored.
            Message.AppendStringWithBreak((Action.ToUpper().StartsWith("FIND") ? "FIND_STUFF" : Action));
            // The "_2" suffix goes only to the first quest (Ordernum 1) of categories 2 to 4; all
            // others get an empty string.
            Message.AppendStringWithBreak((Ordernum == 1 && (CatId >= 2 && CatId <= 4) ? "_2" : ""));
            Message.AppendInt32(RewardCount);
            // "_USERS_" becomes "S", "_ITEM_" is dropped, then any underscores left are removed:
            // "GIVE_USERS_RESPECT" gives "GIVESRESPECT" and "FIND_ITEM_DUCK" gives "FINDDUCK".
            Message.AppendStringWithBreak(Action.Replace("_USERS_", "S").Replace("_ITEM_", "").Replace("_", ""));
            Message.AppendInt32(ProgressCount);
            Message.AppendInt32(Amount);
        }
    }
}
