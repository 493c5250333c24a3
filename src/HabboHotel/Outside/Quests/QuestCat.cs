/*
 * Describes one quest category and writes its progress summary for a user into a ServerMessage. It
 * asks QuestManager for the category's quests and for how many of them the user has completed.
 */
using System;
using System.Collections.Generic;
using DuckEmulator.HabboHotel.Outside.Messages.Types;
using DuckEmulator.HabboHotel.Outside.Habbos;
namespace DuckEmulator.HabboHotel.Outside.Quests
{
    class QuestCat
    {
        private uint fId;
        internal uint Id { get { return fId; } }
        
        private string fType;
        internal string Type { get { return fType; } }

        internal QuestCat(uint Id, string Type)
        {
            this.fId = Id;
            this.fType = Type;
        }

        internal void Serialize(ServerMessage Message, HabboData Habbo)
        {
            List<Quest> Quests = DuckEnvironment.QuestManager.GetQuestsForCat(this.Id);
            int Completed = DuckEnvironment.QuestManager.CompletedQuestCount(this.Id, Habbo);

            Message.AppendStringWithBreak(this.Type.ToLower());//Category name
            Message.AppendInt32(Completed);//Quests completed
            Message.AppendInt32(Quests.Count);//Quests in cat

            if (Completed < Quests.Count)
            {
                // Quests are treated as done in list order, so the completed count indexes the
                // next one: with 2 of 5 completed, Quests[2], the third quest, is written.
                // Progress is passed only when that quest is the user's active one; otherwise 0 is
                // passed.
                Quest InProgess = Quests[Completed];
                Message.AppendInt32((int)InProgess.Reward);
                InProgess.Serialize(Message, InProgess.Id == Habbo.ProgressQuest, (InProgess.Id == Habbo.ProgressQuest) ? Habbo.ProgressForQuest : 0 );
            }
            else
            {
                // When every quest is done, zeros, false and empty strings stand in for the
                // quest's reward and fields.
                Message.AppendInt32(0);
                Message.AppendUInt(0);
                Message.AppendBoolean(false);
                Message.AppendStringWithBreak("");
                Message.AppendStringWithBreak("");
                Message.AppendInt32(0);
                Message.AppendStringWithBreak("");
                Message.AppendInt32(0);
                Message.AppendInt32(0);
            }
            Message.AppendBoolean(false);

        }
    }
}
