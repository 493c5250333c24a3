/*
 * Pairs a category number with a name and a MinRank value, all set by the constructor and writable
 * afterwards since none is readonly.
 */
namespace DuckEmulator.HabboHotel.Outside.Navigator
{
    class PrivateCat
    {
        internal int Category;
        internal int MinRank;
        internal string Name;

        internal PrivateCat(int Category, int MinRank, string Name)
        {
            this.Category = Category;
            this.MinRank = MinRank;
            this.Name = Name;
        }
    }
}
