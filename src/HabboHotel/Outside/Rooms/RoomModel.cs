/*
 * Holds a room's heightmap text and door position, splits the map into rows and writes it into
 * server messages. Setup derives Lines, MaxX and MaxY, which both serializers depend on. For that
 * reason the constructor calls Setup before anything else can use the model.
 */
using DuckEmulator.HabboHotel.Outside.Messages.Types;
using System;
using System.Linq;
using System.Collections.Generic;

namespace DuckEmulator.HabboHotel.Outside.Rooms
{
    class RoomModel
    {
        internal readonly string Id;

        internal string RawMap;
        internal List<string> Lines;

        internal int MaxX = 0;
        internal int MaxY = 0;

        internal int DoorX = 0;
        internal int DoorY = 0;
        internal int DoorZ = 0;
        internal int DoorRot = 0;

        internal RoomModel(string Id, string Map, int DoorX, int DoorY, int DoorZ, int DoorRot)
        {
            this.Id = Id;
            this.RawMap = Map;
            this.DoorX = DoorX;
            this.DoorY = DoorY;
            this.DoorZ = DoorZ;
            this.DoorRot = DoorRot;
            Setup();
        }

        /// <summary>
        /// LF characters are dropped first so each CRLF leaves a single CR to split on; "xx\r\nxx"
        /// gives two rows. Empty rows, such as after a trailing CR, are not rows of the map.
        /// </summary>
        internal void Setup()
        {
            Lines = new List<string>();

            this.RawMap = this.RawMap.Replace(Convert.ToChar(10).ToString(), "");
            this.RawMap.Split("\r\n".ToCharArray(), StringSplitOptions.RemoveEmptyEntries).ToList().ForEach(Lines.Add);

            // The width comes from the first row only. An empty map leaves no rows, so Lines[0]
            // throws.
            this.MaxX = this.Lines[0].Length;
            this.MaxY = this.Lines.Count;
        }

        internal void SerializeRelative(ServerMessage Message)
        {
            // Writes each row unchanged, followed by a carriage return.
            for (int y = 0; y < MaxY; y++)
            {
                Message.AppendString(Lines[y]);
                Message.AppendString(Convert.ToChar(13).ToString());
            }
            Message.AppendStringWithBreak("");
        }
        
        internal void Serialize(ServerMessage Message)
        {
            for (int y = 0; y < MaxY; y++)
            {
                // Every row is read up to MaxX, so a row shorter than the first one makes
                // Substring throw.
                for (int x = 0; x < MaxX; x++)
                {
                    // Each cell is trimmed and lower-cased. The door cell is replaced by DoorZ, so
                    // a door at (3,0) with DoorZ 0 writes "0" in that cell.
                    string ToAppend = Lines[y].Substring(x, 1).Trim().ToLower();

                    if (DoorX == x && DoorY == y)
                    {
                        ToAppend = DoorZ.ToString();
                    }

                    Message.AppendString(ToAppend);
                }
                Message.AppendStringWithBreak("", 13);
            }
            Message.AppendStringWithBreak("");
        }
    }
}
