/*
 * Holds an event running in a room, with its category, tags and start time, and writes it into a
 * ServerMessage. The owner id is resolved once in the constructor from the room's owner name. The
 * room itself is fetched from RoomManager on each use.
 */
using DuckEmulator.HabboHotel.Outside.Clients;
using DuckEmulator.HabboHotel.Outside.Messages.Types;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DuckEmulator.HabboHotel.Outside.Rooms
{
    class RoomEvent
    {
        internal uint RoomId;
        internal string Name;
        internal string Description;
        internal int Category;
        internal List<string> Tags;
        /// <summary>
        /// Set when the object is created, so the event's start time is its construction time.
        /// </summary>
        internal DateTime Started = DateTime.Now;
        internal uint HabboId;

        internal string GetTime()
        {
            // Formatted with the current culture's short time pattern, for example 14:05 or 2:05
            // PM.
            return Started.ToShortTimeString();
        }

        internal RoomEvent(uint RoomId, string Name, string Description, int Category, List<string> Tags)
        {
            this.RoomId = RoomId;
            this.Name = Name;
            this.Description = Description;
            this.Category = Category;
            this.Tags = Tags;
            // RoomManager must be able to return the room at construction, because its Owner name
            // is needed here.
            this.HabboId = DuckEnvironment.ClientManager.GetIdByUsername(this.GetRoom().Owner);
        }

        /// <summary>
        /// Writes the owner and the event's own room, whether or not the owner is online or in it.
        /// </summary>
        internal void Serialize(ServerMessage Message)
        {
            // Both ids are written as strings, not as integers.
            Message.AppendStringWithBreak(this.HabboId.ToString());
            Message.AppendStringWithBreak(this.RoomId.ToString());
            Message.AppendStringWithBreak(GetRoom().Owner);
            Message.AppendInt32(this.Category);
            Message.AppendStringWithBreak(this.Name);
            Message.AppendStringWithBreak(this.Description);
            Message.AppendStringWithBreak(this.GetTime());
            Message.AppendInt32(this.Tags.Count);
            foreach (string Tag in this.Tags)
            {
                Message.AppendStringWithBreak(Tag);
            }
        }

        internal Client GetClient()
        {
            return DuckEnvironment.ClientManager.GetClientByHabboId(HabboId);
        }

        internal Room GetRoom()
        {
            return DuckEnvironment.RoomManager.GetRoom(this.RoomId);
        }
    }
}
