/*
 * Holds a public navigator category's id, name and image, and writes them into a server message.
 * Serialize places the id, the name and the image among fixed values (empty strings, boolean flags
 * and the integer 4) in the order the message expects.
 */
using DuckEmulator.HabboHotel.Outside.Messages.Types;

namespace DuckEmulator.HabboHotel.Outside.Navigator
{
    class PublicCat
    {
        internal readonly uint Id;
        internal string Name;
        internal string Image;

        internal PublicCat(uint Id, string Name, string Image)
        {
            this.Id = Id;
            this.Name = Name;
            this.Image = Image;
        }

        internal void Serialize(ServerMessage Message)
        {
            Message.AppendUInt(Id);
            Message.AppendStringWithBreak(Name);
            Message.AppendStringWithBreak(string.Empty);
            Message.AppendStringWithBreak(string.Empty);
            Message.AppendBoolean(true);
            Message.AppendStringWithBreak("");
            Message.AppendStringWithBreak(Image);
            Message.AppendBoolean(false);
            Message.AppendBoolean(false);
            Message.AppendInt32(4);
            Message.AppendBoolean(false);
        }
    }
}
