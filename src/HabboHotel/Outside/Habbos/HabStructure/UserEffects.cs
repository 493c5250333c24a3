/*
 * Keeps a member's effects in memory and in user_effects together: the constructor loads the rows,
 * AddEffect inserts a copy, EnableEffect stamps one copy with the current time, and ApplyEffect
 * sets the worn effect. Nothing times expiry; Serialize, EnableEffect and ApplyEffect each call
 * DropExpired first. One effect id may be held several times, each copy its own row, and
 * CurrentEffectId falls back to 0 once no enabled copy of the worn id is left.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using DuckEmulator.HabboHotel.Inside.Storage.MySql.Database.Interfaces;
using DuckEmulator.HabboHotel.Outside.Messages.Types;

namespace DuckEmulator.HabboHotel.Outside.Habbos.HabStructure
{
    /// <summary>
    /// A member's effects, mirrored to user_effects. An effect runs out total_duration seconds after
    /// it is enabled; run-out effects are dropped (row deleted, 463 sent) whenever the list is read.
    /// </summary>
    class UserEffects
    {
        private HabboData Habbo;
        private List<Effect> Effects;
        /// <summary>
        /// 0 means nothing is worn; ApplyEffect sets it and DropExpired resets it to 0.
        /// </summary>
        internal uint CurrentEffectId = 0;

        internal UserEffects(HabboData Habbo)
        {
            this.Habbo = Habbo;
            this.Effects = new List<Effect>();

            DataTable Table;
            using (IQueryAdapter dbClient = DuckEnvironment.GetAdapter())
            {
                dbClient.setQuery("SELECT effect_id,total_duration,is_activated,activated_stamp FROM user_effects WHERE user_id = @userid");
                dbClient.addParameter("userid", Habbo.Id);
                Table = dbClient.getTable();
            }

            foreach (DataRow Row in Table.Rows)
            {
                // is_activated counts as enabled only when its text is exactly "1"; the casts need
                // the columns to come back as uint, int and double, or an InvalidCastException is
                // thrown.
                this.Effects.Add(new Effect((uint)Row["effect_id"], (int)Row["total_duration"], Row["is_activated"].ToString() == "1", (double)Row["activated_stamp"]));
            }
        }

        private static double Now
        {
            // Seconds since the Unix epoch in UTC, with fractions; activated_stamp is stored on
            // the same scale.
            get { return (DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds; }
        }

        /// <summary>
        /// 460: the count, then each effect's id, duration, 1 while not yet enabled, and the seconds
        /// left once enabled (-1 before).
        /// </summary>
        internal ServerMessage Serialize()
        {
            // Dropping first keeps run-out copies out of the count and sends their 463 before this
            // list.
            DropExpired();

            ServerMessage Message = new ServerMessage(460);
            Message.AppendInt32(Effects.Count);
            foreach (Effect Effect in Effects)
            {
                Message.AppendUInt(Effect.EffectId);
                Message.AppendInt32(Effect.TotalDuration);
                Message.AppendBoolean(!Effect.Activated);
                Message.AppendInt32(Effect.Activated ? Effect.TimeLeft : -1);
            }
            return Message;
        }

        /// <summary>
        /// A new, not yet enabled effect (catalogue type "e"); the client hears of it with 461.
        /// </summary>
        internal void AddEffect(uint EffectId, int Seconds)
        {
            // The row is written before the copy is added in memory, so a failing insert
            // (QueryException) leaves both the list and the client unchanged. Buying one effect
            // twice gives two separate copies.
            using (IQueryAdapter dbClient = DuckEnvironment.GetAdapter())
            {
                dbClient.setQuery("INSERT INTO user_effects (user_id,effect_id,total_duration,is_activated,activated_stamp) VALUES (@userid,@effectid,@duration,0,0)");
                dbClient.addParameter("userid", Habbo.Id);
                dbClient.addParameter("effectid", EffectId);
                dbClient.addParameter("duration", Seconds);
                dbClient.runQuery();
            }
            Effects.Add(new Effect(EffectId, Seconds, false, 0));

            ServerMessage Message = new ServerMessage(461);
            Message.AppendUInt(EffectId);
            Message.AppendInt32(Seconds);
            Habbo.SendResponse(Message);
        }

        /// <summary>
        /// Starts the countdown of one not yet enabled copy of the effect, and answers 462.
        /// </summary>
        internal void EnableEffect(uint EffectId)
        {
            DropExpired();

            // Only a copy not yet enabled qualifies; with none, the call returns and no 462 is
            // sent.
            Effect Effect = Effects.FirstOrDefault(E => E.EffectId == EffectId && !E.Activated);
            if (Effect == null)
                return;

            Effect.Activated = true;
            Effect.ActivatedStamp = Now;
            using (IQueryAdapter dbClient = DuckEnvironment.GetAdapter())
            {
                // LIMIT 1 together with is_activated = 0 marks a single not yet enabled row for
                // this effect id, as many rows as copies changed in memory.
                dbClient.setQuery("UPDATE user_effects SET is_activated = 1, activated_stamp = @stamp WHERE user_id = @userid AND effect_id = @effectid AND is_activated = 0 LIMIT 1");
                dbClient.addParameter("stamp", Effect.ActivatedStamp);
                dbClient.addParameter("userid", Habbo.Id);
                dbClient.addParameter("effectid", EffectId);
                dbClient.runQuery();
            }

            ServerMessage Message = new ServerMessage(462);
            Message.AppendUInt(EffectId);
            Message.AppendInt32(Effect.TotalDuration);
            Habbo.SendResponse(Message);
        }

        /// <summary>
        /// Wears an enabled effect, or with 0 takes it off; in a room the change is shown with 485,
        /// as Room writes it (RoomUser writes -1 for none).
        /// </summary>
        internal void ApplyEffect(uint EffectId)
        {
            DropExpired();

            // 0 always passes, so taking an effect off needs no check; any other id needs at least
            // one enabled copy, or nothing changes.
            if (EffectId != 0 && !Effects.Any(E => E.EffectId == EffectId && E.Activated))
                return;

            CurrentEffectId = EffectId;

            if (Habbo.InRoom && Habbo.GetRoomUser() != null)
            {
                ServerMessage Message = new ServerMessage(485);
                Message.AppendUInt(Habbo.GetRoomUser().VirtualId);
                if (CurrentEffectId == 0)
                    Message.AppendInt32(-1);
                else
                    Message.AppendUInt(CurrentEffectId);
                Habbo.GetCurrentRoom().BroadcastResponse(Message);
            }
        }

        private void DropExpired()
        {
            // ToList takes a snapshot, so copies can be removed from Effects inside the loop. A
            // copy counts as run out once TimeLeft reaches 0; copies that were never enabled are
            // skipped.
            foreach (Effect Effect in Effects.Where(E => E.Activated && E.TimeLeft <= 0).ToList())
            {
                Effects.Remove(Effect);
                using (IQueryAdapter dbClient = DuckEnvironment.GetAdapter())
                {
                    // Matching on activated_stamp as well picks this copy's row when the member
                    // holds several enabled copies of one effect.
                    dbClient.setQuery("DELETE FROM user_effects WHERE user_id = @userid AND effect_id = @effectid AND is_activated = 1 AND activated_stamp = @stamp LIMIT 1");
                    dbClient.addParameter("userid", Habbo.Id);
                    dbClient.addParameter("effectid", Effect.EffectId);
                    dbClient.addParameter("stamp", Effect.ActivatedStamp);
                    dbClient.runQuery();
                }

                ServerMessage Message = new ServerMessage(463);
                Message.AppendUInt(Effect.EffectId);
                Habbo.SendResponse(Message);

                // The worn effect comes off only when no other enabled copy of it is left. With
                // two enabled copies of effect 5 worn and one run out, effect 5 stays on.
                if (CurrentEffectId == Effect.EffectId && !Effects.Any(E => E.EffectId == Effect.EffectId && E.Activated))
                    ApplyEffect(0);
            }
        }

        private class Effect
        {
            internal readonly uint EffectId;
            internal readonly int TotalDuration;
            internal bool Activated;
            internal double ActivatedStamp;

            internal int TimeLeft
            {
                // Rounded up, so part of a second counts as one: 3600 seconds enabled 3599.2
                // seconds ago gives Ceiling(0.8) = 1. Enabled 3600.5 seconds ago it gives 0, which
                // DropExpired treats as run out.
                get { return (int)Math.Ceiling(TotalDuration - (Now - ActivatedStamp)); }
            }

            internal Effect(uint EffectId, int TotalDuration, bool Activated, double ActivatedStamp)
            {
                this.EffectId = EffectId;
                this.TotalDuration = TotalDuration;
                this.Activated = Activated;
                this.ActivatedStamp = ActivatedStamp;
            }
        }
    }
}
