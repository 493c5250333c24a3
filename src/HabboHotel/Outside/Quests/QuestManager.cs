/*
 * Loads quest categories and quests from the database into two id-keyed dictionaries and drives
 * each player's quest progress against them. A player's state lives on HabboData: ProgressQuest is
 * the active quest id (0 for none), ProgressForQuest its step count, Quests the completed ids and
 * LastQuestCat the category of the last completion. AcceptQuest sets the active quest, UpdateQuest
 * counts one step and calls UnlockQuest once the quest's Amount is reached, and UnlockQuest
 * records the completion so AcceptNextQuest can pick the following quest in that category. Each
 * change is sent to the client as messages 800 to 803 and stored through UpdateVariable.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using DuckEmulator.HabboHotel.Outside.Habbos;
using DuckEmulator.HabboHotel.Outside.Messages.Types;
using DuckEmulator.Security;
using DuckEmulator.HabboHotel.Inside.Storage.MySql.Database.Interfaces;

namespace DuckEmulator.HabboHotel.Outside.Quests
{
    class QuestManager
    {
        internal SecurityDictionary<uint, QuestCat> QuestCategorys;
        internal SecurityDictionary<uint, Quest> Quests;

        internal QuestManager()
        {
            // Each loader builds a fresh dictionary, so calling either one again later replaces
            // that set wholesale.
            LoadQuestCategorys();
            LoadQuests();
        }

        internal void LoadQuestCategorys()
        {
            this.QuestCategorys = new SecurityDictionary<uint, QuestCat>();

            DataTable Data = null;

            using (IQueryAdapter dbClient = DuckEnvironment.GetAdapter())
            {
                dbClient.setQuery("SELECT id,type FROM quest_categorys ORDER BY order_num ASC");
                Data = dbClient.getTable();
            }

            // A null table leaves the newly created, empty dictionary in place and skips the load
            // message.
            if (Data == null)
                return;

            foreach (DataRow rRow in Data.Rows)
            {
                QuestCat Cat = new QuestCat(Convert.ToUInt32(rRow["id"]), Convert.ToString(rRow["type"]));
                this.QuestCategorys.Add(Cat.Id, Cat);
            }

            DuckEnvironment.WriteLine("Loaded " + this.QuestCategorys.Count + " Quest category(s).", ConsoleColor.Yellow);
        }

        internal void LoadQuests()
        {
            this.Quests = new SecurityDictionary<uint, Quest>();

            DataTable Data = null;

            using (IQueryAdapter dbClient = DuckEnvironment.GetAdapter())
            {
                dbClient.setQuery("SELECT * FROM quests ORDER BY level_num ASC");
                Data = dbClient.getTable();
            }

            if (Data == null)
                return;

            foreach (DataRow rRow in Data.Rows)
            {
                // The reward column is cast straight to QuestReward; UnlockQuest acts only on the
                // Pixels value.
                Quest Quest = new Quest(Convert.ToUInt32(rRow["id"]), Convert.ToUInt32(rRow["category"]), Convert.ToString(rRow["action"]), Convert.ToInt32(rRow["amount"]), (QuestReward)Convert.ToInt32(rRow["reward"]), Convert.ToInt32(rRow["reward_count"]), Convert.ToInt32(rRow["level_num"]));
                this.Quests.Add(Quest.Id, Quest);
            }

            DuckEnvironment.WriteLine("Loaded " + this.Quests.Count + " Quests.", ConsoleColor.Yellow);
        }

        /// <summary>
        /// A missing id makes the indexer throw KeyNotFoundException, which is caught and turned
        /// into null; every caller below checks for that null.
        /// </summary>
        internal Quest GetQuest(uint Id)
        {
            try
            {
                return Quests[Id];
            }
            catch
            {
                return null;
            }
        }

        internal QuestCat GetQuestCat(uint Id)
        {
            try
            {
                return QuestCategorys[Id];
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Scans a snapshot of all quests and keeps those in the category, in the order the Values
        /// copy yields them; AcceptNextQuest indexes this list by completed count, so that order is
        /// treated as quest order.
        /// </summary>
        internal List<Quest> GetQuestsForCat(uint Category)
        {
            List<Quest> QuestsForCat = new List<Quest>();

            foreach (Quest Quest in this.Quests.Values.ToList())
            {
                if (Quest.CatId == Category)
                    QuestsForCat.Add(Quest);
            }

            return QuestsForCat.ToList();
        }

        /// <summary>
        /// Keeps only categories that have at least one quest, running one full quest scan per
        /// category.
        /// </summary>
        internal List<QuestCat> GetCategorysWithQuests()
        {
            List<QuestCat> Categorys = new List<QuestCat>();

            foreach(uint Cat in QuestCategorys.Keys.ToList())
            {
                if(this.GetQuestsForCat(Cat).Count > 0)
                    Categorys.Add(this.QuestCategorys[Cat]);
            }

            return Categorys.ToList();
        }

        /// <summary>
        /// Counts the user's completed ids that belong to CatId; ids that are no longer loaded are
        /// skipped, and an id listed twice counts twice.
        /// </summary>
        internal int CompletedQuestCount(uint CatId, HabboData Habbo)
        {
            int Amount = 0;

            foreach (uint Id in Habbo.Quests)
            {
                if (!this.Quests.ContainsKey(Id))
                    continue;

                Quest Quest = this.Quests[Id];

                if (Quest == null)
                    continue;

                if (Quest.CatId == CatId)
                    Amount++;
            }
            return Amount;
        }

        internal ServerMessage Serialize(HabboData Habbo)
        {
            List<QuestCat> Categorys = this.GetCategorysWithQuests();

            // Message 800 carries the category count, then each category serialized with this
            // user's state, then a trailing true.
            ServerMessage Message = new ServerMessage(800);
            Message.AppendInt32(Categorys.Count);
            foreach (QuestCat Cat in Categorys)
            {
                Cat.Serialize(Message, Habbo);
            }
            Message.AppendBoolean(true);

            return Message;
        }

        /// <summary>
        /// The number completed in the last category doubles as the index of the next quest: with
        /// three quests there and one completed, Quests[1], the second, is accepted; with all three
        /// completed nothing happens.
        /// </summary>
        internal void AcceptNextQuest(HabboData Habbo)
        {
            List<Quest> Quests = DuckEnvironment.QuestManager.GetQuestsForCat(Habbo.LastQuestCat);
            int NextQuest = DuckEnvironment.QuestManager.CompletedQuestCount(Habbo.LastQuestCat, Habbo);

            if (NextQuest >= Quests.Count)
                return;

            Quest Next = Quests[NextQuest];

            AcceptQuest(Next.Id, Habbo);
        }

        internal void UpdateQuest(HabboData Habbo)
        {
            if (Habbo == null)
                return;

            Quest Quest = this.GetQuest(Habbo.ProgressQuest);

            if (Quest == null)
                return;

            QuestCat Cat = this.GetQuestCat(Quest.CatId);

            if (Cat == null)
                return;

            // For example, with Amount 3 and progress 2 this step makes 3 and the quest unlocks;
            // from 1 it would become 2 and only the progress is stored.
            Habbo.ProgressForQuest++;

            if (Habbo.ProgressForQuest >= Quest.Amount)
                UnlockQuest(Quest.Id, Habbo);
            else
                Habbo.UpdateVariable("current_quest_progress", Habbo.ProgressForQuest);

            // When the quest has just unlocked, UnlockQuest has already cleared the active quest,
            // so this 802 sidebar message shows the state after completion.
            ServerMessage Message = new ServerMessage(802);
            Cat.Serialize(Message, Habbo);
            Habbo.SendResponse(Message);
        }

        internal void UnlockQuest(uint Id, HabboData Habbo)
        {
            Quest Quest = this.GetQuest(Id);

            if (Quest == null)
                return;

            QuestCat Cat = this.GetQuestCat(Quest.CatId);

            if (Cat == null)
                return;

            // Only pixel rewards are granted here; other reward types give nothing in this method.
            if (Quest.Reward == QuestReward.Pixels)
                Habbo.UpdatePixels(Quest.RewardCount, true);

            // The 801 message is built before the id joins Habbo.Quests, while the full 800 list
            // sent next is built after it.
            ServerMessage Message = new ServerMessage(801);
            Cat.Serialize(Message, Habbo);
            Habbo.SendResponse(Message);

            Habbo.Quests.Add(Id);
            Habbo.SendResponse(Serialize(Habbo));

            using (IQueryAdapter dbClient = DuckEnvironment.GetAdapter())
                dbClient.runFastQuery("INSERT INTO user_quests (user_id,quest_id) VALUES ('" + Habbo.Id + "','" + Id + "')");

            Habbo.ProgressQuest = 0;
            Habbo.ProgressForQuest = 0;
            Habbo.UpdateVariable("current_quest_id", 0);
            Habbo.UpdateVariable("current_quest_progress", 0);
            Habbo.LastQuestCat = Cat.Id;
        }

        /// <summary>
        /// Returns null when the quest or its category is unknown; AcceptQuest checks both first,
        /// so it never sends a null from here.
        /// </summary>
        internal ServerMessage SerializeSideBar(uint QuestId, HabboData Habbo)
        {
            Quest Quest = this.GetQuest(QuestId);

            if (Quest == null)
                return null;

            QuestCat Cat = this.GetQuestCat(Quest.CatId);

            if (Cat == null)
                return null;

            ServerMessage Message = new ServerMessage(802);
            Cat.Serialize(Message, Habbo);

            return Message;
        }

        internal void AcceptQuest(uint Id, HabboData Habbo)
        {
            // Accepting the quest that is already active changes nothing, so its progress is kept.
            if (Habbo.ProgressQuest == Id)
                return;

            // Any other active quest is cancelled first, which sends 803 and the list; an unknown
            // Id below still leaves that earlier quest cancelled.
            if (Habbo.ProgressQuest != 0)
                this.CancelQuest(Habbo);

            Quest Quest = this.GetQuest(Id);

            if (Quest == null)
                return;

            QuestCat Cat = this.GetQuestCat(Quest.CatId);

            if (Cat == null)
                return;

            Habbo.ProgressQuest = Id;
            Habbo.ProgressForQuest = 0;
            Habbo.SendResponse(SerializeSideBar(Id, Habbo));
            Habbo.SendResponse(Serialize(Habbo));

            Habbo.UpdateVariable("current_quest_id", Id);
            Habbo.UpdateVariable("current_quest_progress", 0);
        }

        /// <summary>
        /// Only the active quest and its progress are cleared; completed ids in Habbo.Quests stay
        /// as they are.
        /// </summary>
        internal void CancelQuest(HabboData Habbo)
        {
            if (Habbo.ProgressQuest == 0)
                return;

            Habbo.ProgressQuest = 0;
            Habbo.ProgressForQuest = 0;
            Habbo.SendResponse(new ServerMessage(803));
            Habbo.SendResponse(Serialize(Habbo));

            Habbo.UpdateVariable("current_quest_id", 0);
            Habbo.UpdateVariable("current_quest_progress", 0);
        }
    }
}
