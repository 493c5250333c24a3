using System;
using DuckEmulator.HabboHotel.Inside.Storage.MySql.Database.Exceptions;
using Xunit;

namespace DuckEmulator.Tests
{
    [Collection("Hotel")]
    public class DatabaseTests
    {
        /// <summary>
        /// The table name is joined into the SQL, not bound, so only fixed names from these tests
        /// go through here.
        /// </summary>
        private static int Count(string Table)
        {
            return Convert.ToInt32(HotelFixture.Scalar("SELECT COUNT(*) FROM " + Table));
        }

        [Fact]
        public void ManagersLoadTheShippedData()
        {
            // Checked first so that an empty load, where both counts would be zero, cannot pass
            // the comparisons below.
            Assert.True(Count("furniture") > 0);
            Assert.Equal(Count("furniture"), DuckEnvironment.ItemManager.Items.Count);
            Assert.Equal(Count("achievements"), DuckEnvironment.AchievementManager.Achievements.Count);
            Assert.Equal(Count("achievements_data"), DuckEnvironment.AchievementManager.AchievementData.Count);
            Assert.Equal(Count("catalog_pages"), DuckEnvironment.CatalogueManager.Pages.Count);
            Assert.Equal(Count("room_models"), DuckEnvironment.RoomManager.RoomModels.Count);
            Assert.Equal(Count("public_categorys"), DuckEnvironment.NavigatorManager.PublicCats.Count);
            Assert.Equal(Count("public_rooms"), DuckEnvironment.NavigatorManager.PublicRooms.Count);
            Assert.Equal(Count("private_categorys"), DuckEnvironment.NavigatorManager.PrivateCats.Count);
            Assert.Equal(Count("quest_categorys"), DuckEnvironment.QuestManager.QuestCategorys.Count);
            Assert.Equal(Count("quests"), DuckEnvironment.QuestManager.Quests.Count);
        }

        [Fact]
        public void AdapterBindsParametersAndAnswersEmptyWithoutRows()
        {
            using (var Adapter = DuckEnvironment.GetAdapter())
            {
                Adapter.setQuery("SELECT username FROM users WHERE id = @id");
                // No user has id 0, so the query returns no row.
                Adapter.addParameter("id", 0);
                Assert.Null(Adapter.getRow());
                // With no row, getString answers "", not null.
                Assert.Equal("", Adapter.getString());

                Adapter.setQuery("SELECT @name");
                // The apostrophe comes back unchanged, which shows the value is bound as a
                // parameter rather than spliced into the SQL.
                Adapter.addParameter("name", "it's");
                Assert.Equal("it's", Adapter.getString());

                // A failing query throws QueryException, which carries the exact SQL text.
                QueryException Failed = Assert.Throws<QueryException>(() => Adapter.runFastQuery("SELECT nothing FROM nowhere"));
                Assert.Equal("SELECT nothing FROM nowhere", Failed.getQuery());
            }
        }

        [Fact]
        public void WrongPasswordDoesNotConnect()
        {
            // A refused login makes init return false; it does not throw.
            Assert.False(HotelFixture.NewDatabaseManager("wrong-password").init());
        }
    }
}
