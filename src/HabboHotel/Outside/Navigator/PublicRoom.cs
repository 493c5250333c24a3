/*
 * Describes a public room entry for the navigator, tied to a private room by PrivateRoomId.
 * Serialize writes a name built from the id, fixed description text, the image twice, the category
 * and the current user count, and ends with the linked private room id.
 */
using DuckEmulator.HabboHotel.Inside.Storage.MySql.Database.Interfaces;
using DuckEmulator.HabboHotel.Outside.Rooms;
using DuckEmulator.HabboHotel.Outside.Messages.Types;

namespace DuckEmulator.HabboHotel.Outside.Navigator
{
    class PublicRoom
    {
        internal readonly uint Id;
        internal uint PrivateRoomId;
        internal string Image;
        /// <summary>
        /// The room of PrivateRoomId, null while that room is not loaded.
        /// </summary>
        internal Room Room { get { return DuckEnvironment.RoomManager.GetRoom(PrivateRoomId); } }

        internal int ImageType = 0;
        internal uint Category = 0;

        /// <summary>
        /// Category arrives as int and is kept as uint; Serialize casts it back to int when
        /// writing.
        /// </summary>
        internal PublicRoom(uint Id, uint PrivateRoomId, string Image, int ImageType, int Category)
        {
            this.Id = Id;
            this.PrivateRoomId = PrivateRoomId;
            this.Image = Image;

            this.ImageType = ImageType;
            this.Category = (uint)Category;
        }

        internal void Serialize(ServerMessage Message)
        {
            Message.AppendUInt(Id);
            Message.AppendStringWithBreak("Public room " + Id);
            Message.AppendStringWithBreak("F*cking noob room here.");
            Message.AppendInt32(ImageType);
            Message.AppendStringWithBreak("Public room " + Id);
            Message.AppendStringWithBreak(Image);
            Message.AppendInt32((int)Category);
            // Room is looked up twice here, once for the null check and once for the count; an
            // unloaded room counts as 0 users.
            Message.AppendInt32(Room != null ? Room.UserCount : 0);
            Message.AppendInt32(3);
            Message.AppendStringWithBreak(Image);
            Message.AppendUInt(1337);
            Message.AppendBoolean(true);
            Message.AppendStringWithBreak("");
            Message.AppendInt32(25);
            Message.AppendUInt(PrivateRoomId);
        }
    }
}
