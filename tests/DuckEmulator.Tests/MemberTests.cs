/*
 * Drives the hotel over real TCP connections and checks both the replies a signed-in member
 * receives and the rows the server writes to the database. Every test first builds fresh members
 * through Member, which wipes and reinserts the user row and its dependent rows. It then signs
 * them in with TestClient.SignIn and exchanges numbered messages, reading each reply's fields in
 * order with Pop calls. Column and Count query the shared database directly, and tests that change
 * shared catalogue or room rows restore them in finally blocks. Writes the server makes later are
 * awaited with SpinWait.SpinUntil, and a missing reply is shown by a receive with a short timeout
 * returning null.
 */
using System;
using Xunit;

namespace DuckEmulator.Tests
{
    /// <summary>
    /// Members over TCP: sign-in, profile, badges, inventory, effects, catalogue, friends,
    /// achievements and quests. Each test makes its own members (ids 100 and up), so what other
    /// tests do to the shipped users does not matter.
    /// </summary>
    [Collection("Hotel")]
    public class MemberTests
    {
        /// <summary>
        /// A new member who signed in earlier today, unless FirstSignIn (then the sign-in raises
        /// achievement 3).
        /// </summary>
        private static uint Member(uint Id, int Rank = 1, int Credits = 100, int Pixels = 100, bool FirstSignIn = false)
        {
            // Dependent rows go first and the users row last, so a member id reused by a rerun
            // starts with no badges, effects, items, quests, friends or requests left from before;
            // friend and request rows are matched on both columns because the member can sit on
            // either side.
            foreach (string Table in new[] { "user_badges", "user_achievements", "user_quests", "user_effects", "items", "user_favorites" })
                HotelFixture.Execute("DELETE FROM " + Table + " WHERE user_id = @p0", Id);
            HotelFixture.Execute("DELETE FROM user_friends WHERE user_id = @p0 OR friend_id = @p0", Id);
            HotelFixture.Execute("DELETE FROM user_friendrequests WHERE from_id = @p0 OR to_id = @p0", Id);
            HotelFixture.Execute("DELETE FROM users WHERE id = @p0", Id);
            // Every member gets the same motto, look and gender, and a username and email built
            // from the id, so member 102 is member102; later asserts compare replies against these
            // fixed values.
            HotelFixture.Execute("INSERT INTO users (id, username, email, `rank`, motto, look, gender, credits, pixels) VALUES (@p0, @p1, @p2, @p3, 'hi there', 'hd-180-1', 'M', @p4, @p5)",
                Id, "member" + Id, "member" + Id + "@localhost", Rank, Credits, Pixels);
            // With login_day set to today and a streak of 1, the sign-in counts the member as
            // already seen today; the achievement test shows that a same-day sign-in raises no
            // unlock and pays nothing.
            if (!FirstSignIn)
                HotelFixture.Execute("UPDATE users SET login_day = @p1, following_logins = 1 WHERE id = @p0", Id, DateTime.Now.DayOfYear);
            return Id;
        }

        /// <summary>
        /// The column name is pasted into the SQL while the id is bound as a parameter; callers
        /// pass literal column names and convert the returned object themselves.
        /// </summary>
        private static object Column(string Column, uint Id)
        {
            return HotelFixture.Scalar("SELECT " + Column + " FROM users WHERE id = @p0", Id);
        }

        private static int Count(string Query, params object[] Values)
        {
            // Query supplies the table and its WHERE clause after FROM, with @p0, @p1 bound from
            // Values in order; Convert.ToInt32 accepts whatever integer type the driver returns
            // for COUNT(*).
            return Convert.ToInt32(HotelFixture.Scalar("SELECT COUNT(*) FROM " + Query, Values));
        }

        [Fact]
        public void SignInSendsTheLoginMessagesAndClearsTheTicket()
        {
            // Member removed every badge, so the two badges counted at the end can only have been
            // granted by this rank 3 sign-in.
            uint Id = Member(100, Rank: 3);
            HotelFixture.Execute("UPDATE users SET home_room = 2, current_quest_id = 14 WHERE id = @p0", Id);
            HotelFixture.Execute("INSERT INTO user_favorites (user_id, room_id) VALUES (@p0, 2)", Id);

            using (TestClient Client = TestClient.SignIn(Id))
            {
                // Replies are read in the order the server sends them at sign-in; 460 starts with
                // 0 because Member cleared this user's effects.
                Assert.Equal(0, Client.Expect(460).PopInt());
                // The 455 reply carries home room 2, set above.
                Assert.Equal(2, Client.Expect(455).PopInt());
                Packet Favourites = Client.Expect(458);
                // The favourites reply ends with 1 and 2, matching the single favourite row for
                // room 2.
                Assert.Equal(new[] { 30, 1, 2 }, new[] { Favourites.PopInt(), Favourites.PopInt(), Favourites.PopInt() });
                Packet Welcome = Client.Expect(810);
                Welcome.PopInt();
                Assert.StartsWith("DuckHotel", Welcome.PopString());
                // Because current_quest_id was set to 14 before sign-in, the sign-in also sends
                // 802 with "social".
                Assert.Equal("social", Client.Expect(802).PopString());

                // The ticket is emptied once used, which is why later tests write a new sso_ticket
                // before signing the same member in again.
                Assert.Equal("", Column("sso_ticket", Id));
                Assert.Equal(2, Count("user_badges WHERE user_id = @p0 AND badgecode IN ('HS1', 'EXH')", Id));
            }
        }

        [Fact]
        public void UnknownEmptyOrSecondSignInIsDisconnected()
        {
            using (TestClient Unknown = new TestClient())
            using (TestClient Empty = new TestClient())
            {
                // 415 carries the sign-in ticket; an unknown ticket and an empty one both make the
                // server close the socket.
                Unknown.Send(415, "no-such-ticket");
                Empty.Send(415, "");
                Assert.True(Unknown.IsClosedByServer());
                Assert.True(Empty.IsClosedByServer());
            }

            uint Id = Member(101);
            using (TestClient First = TestClient.SignIn(Id))
            using (TestClient Second = new TestClient())
            {
                // A fresh ticket is needed because the first sign-in emptied the old one; without
                // it the second client would be refused for a different reason.
                HotelFixture.Execute("UPDATE users SET sso_ticket = 'again101' WHERE id = @p0", Id);
                Second.Send(415, "again101");
                Assert.True(Second.IsClosedByServer());
                // The 300 ms wait shows that the server turns away the newcomer rather than
                // dropping the member already online, whose session still holds its user.
                Assert.False(First.IsClosedByServer(300));
                Assert.NotNull(First.Habbo);
            }
        }

        [Fact]
        public void ResetConnectionLetsTheMemberSignInAgain()
        {
            uint Id = Member(117);
            TestClient Lost = TestClient.SignIn(Id);
            Lost.EnterRoom(1);
            // A linger time of zero makes Close reset the connection instead of shutting it down
            // cleanly, so the server is left with a broken socket while the member stands in room
            // 1.
            Lost.Socket.LingerState = new System.Net.Sockets.LingerOption(true, 0);
            Lost.Socket.Close();

            using (TestClient Again = new TestClient())
            {
                HotelFixture.Execute("UPDATE users SET sso_ticket = 'again117' WHERE id = @p0", Id);
                Again.UserId = Id;
                // Waits up to 3 seconds for the client manager to drop the lost session; the
                // result is not asserted, and the sign-in below shows whether the member was
                // released.
                System.Threading.SpinWait.SpinUntil(() => DuckEnvironment.ClientManager.GetClientByHabboId(Id) == null, 3000);
                Again.Send(415, "again117");
                // Expect(3) passes only if the server accepted this second sign-in.
                Again.Expect(3);
                // The null-conditional covers a room that has been unloaded; either way the member
                // must no longer stand in room 1.
                Assert.Null(DuckEnvironment.RoomManager.GetRoom(1)?.RoomEngine.GetUserByHabboId(Id));
            }
        }

        [Fact]
        public void ProfileDetailsBalanceScoreLookAndMotto()
        {
            uint Id = Member(102, Credits: 42, Pixels: 7);
            HotelFixture.Execute("UPDATE users SET score = 33 WHERE id = @p0", Id);
            using (TestClient Client = TestClient.SignIn(Id))
            {
                // The 5 reply lists id, username, look, gender and motto as strings, then the
                // username again.
                Client.Send(7);
                Packet Details = Client.Expect(5);
                Assert.Equal(new[] { "102", "member102", "hd-180-1", "M", "hi there", "member102" },
                    new[] { Details.PopString(), Details.PopString(), Details.PopString(), Details.PopString(), Details.PopString(), Details.PopString() });

                Client.Send(8);
                // Credits arrive as the string "42" in reply 6, while the pixel balance of 7 is
                // the third int of reply 628.
                Assert.Equal("42", Client.Expect(6).PopString());
                Packet Pixels = Client.Expect(628);
                Pixels.PopInt();
                Pixels.PopInt();
                Assert.Equal(7, Pixels.PopInt());

                Client.Send(3032);
                Assert.Equal(33, Client.Expect(443).PopInt());

                // Gender is sent as "F"; the 266 reply carries -1, the new look and a lower-case
                // "f", while the column keeps "F".
                Client.Send(44, "F", "hd-600-1");
                Packet Look = Client.Expect(266);
                Assert.Equal(-1, Look.PopInt());
                Assert.Equal("hd-600-1", Look.PopString());
                Assert.Equal("f", Look.PopString());

                Client.Send(484, "a new motto");
                // The motto is sent last and stored after a delay, so the test waits for it and
                // only then reads look and gender, which were sent before it.
                Assert.True(System.Threading.SpinWait.SpinUntil(() => (string)Column("motto", Id) == "a new motto", 2000));
                Assert.Equal("hd-600-1", Column("look", Id));
                Assert.Equal("F", Column("gender", Id));
            }
        }

        [Fact]
        public void BadgeInventoryAndWearingBadges()
        {
            uint Id = Member(103);
            // AAA starts in slot 0 and BBB in slot 2.
            HotelFixture.Execute("INSERT INTO user_badges (user_id, badgecode, slot) VALUES (@p0, 'AAA', 0), (@p0, 'BBB', 2)", Id);
            using (TestClient Client = TestClient.SignIn(Id))
            {
                Client.Send(157);
                Packet Inventory = Client.Expect(229);
                Assert.Equal(2, Inventory.PopInt());

                // Asks to wear only AAA, in slot 1; the 228 reply carries member id 103, then 1
                // and 1, then the badge code.
                Client.Send(158, 1, "AAA");
                Packet Worn = Client.Expect(228);
                Assert.Equal(new[] { 103, 1, 1 }, new[] { Worn.PopInt(), Worn.PopInt(), Worn.PopInt() });
                Assert.Equal("AAA", Worn.PopString());
                Assert.Equal(1, Convert.ToInt32(HotelFixture.Scalar("SELECT slot FROM user_badges WHERE user_id = @p0 AND badgecode = 'AAA'", Id)));
                // BBB was left out of the request and drops to slot 0, so wearing a set replaces
                // the earlier arrangement instead of adding to it.
                Assert.Equal(0, Convert.ToInt32(HotelFixture.Scalar("SELECT slot FROM user_badges WHERE user_id = @p0 AND badgecode = 'BBB'", Id)));
            }
        }

        [Fact]
        public void FurnitureInventoryHoldsOwnItemsInNoRoomAndNoPets()
        {
            uint Id = Member(104);
            // The fixed item ids and room 900 are cleared first because Member only removes items
            // by user_id, and a previous run may have left these rows.
            HotelFixture.Execute("DELETE FROM items WHERE id IN (9001, 9002, 9003)");
            HotelFixture.Execute("DELETE FROM private_rooms WHERE id = 900");
            HotelFixture.Execute("INSERT INTO private_rooms (id, name, owner, room_model, category) VALUES (900, 'inventory room', 'member104', 'model_a', 0)");
            // 9001 and 9002 sit in no room (room_id 0) with base ids 1 and 2; 9003 is placed in
            // room 900, so it must stay out of the inventory lists.
            HotelFixture.Execute("INSERT INTO items (id, user_id, room_id, base_id, x, y) VALUES (9001, @p0, 0, 1, 0, 0), (9002, @p0, 0, 2, 0, 0), (9003, @p0, 900, 1, 2, 2)", Id);
            try
            {
                using (TestClient Client = TestClient.SignIn(Id))
                {
                    Client.Send(404);
                    // The fourth int of the floor reply is the item count: 1 here, for 9001 alone.
                    Packet Floor = Client.Expect(140);
                    Assert.Equal(new object[] { "S", 1, 1, 1, 9001, "S", 9001, 1 },
                        new object[] { Floor.PopString(), Floor.PopInt(), Floor.PopInt(), Floor.PopInt(), Floor.PopInt(), Floor.PopString(), Floor.PopInt(), Floor.PopInt() });
                    // Base 2 shows up in the second 140 reply, headed "I", with a count of 1 for
                    // 9002.
                    Packet Wall = Client.Expect(140);
                    Assert.Equal(new object[] { "I", 1, 1, 1, 9002 }, new object[] { Wall.PopString(), Wall.PopInt(), Wall.PopInt(), Wall.PopInt(), Wall.PopInt() });

                    Client.Send(3000);
                    // The 3000 request is answered with 0 for this member.
                    Assert.Equal(0, Client.Expect(600).PopInt());

                    // A picked-up item comes back into the floor list, not flagged as new.
                    Client.EnterRoom(900);
                    // Clear drops what entering the room sent, so the following Expect calls see
                    // only the replies to the pickup.
                    Client.Clear();
                    // Picks 9003 up from room 900; the 94 reply comes before the refreshed floor
                    // list.
                    Client.Send(67, 0, 9003);
                    Client.Expect(94);
                    Packet Back = Client.Expect(140);
                    // The count is now 2: 9001 plus the picked-up 9003.
                    Assert.Equal(new object[] { "S", 1, 1, 2 }, new object[] { Back.PopString(), Back.PopInt(), Back.PopInt(), Back.PopInt() });
                    Assert.Null(Client.ReceiveNewItem(300));
                    Assert.Equal(0u, Convert.ToUInt32(HotelFixture.Scalar("SELECT room_id FROM items WHERE id = 9003")));
                }
            }
            finally
            {
                // The room is unloaded from the running server as well as deleted; the items stay,
                // and the next run deletes them at its start.
                DuckEnvironment.RoomManager.UnloadRoom(900);
                HotelFixture.Execute("DELETE FROM private_rooms WHERE id = 900");
            }
        }

        [Fact]
        public void BoughtEffectIsEnabledAndWornInARoom()
        {
            uint Id = Member(105);
            using (TestClient Client = TestClient.SignIn(Id))
            {
                // Buying catalogue item 9 on page 1 gives an effect: reply 461 carries effect 4
                // and 3600, and no items row is written.
                Client.Send(100, 1, 9, "");
                Packet Added = Client.Expect(461);
                Assert.Equal(new[] { 4, 3600 }, new[] { Added.PopInt(), Added.PopInt() });
                Assert.Equal(0, Count("items WHERE user_id = @p0", Id));

                Client.EnterRoom(2);
                // Wearing effect 4 before it is enabled gets no 485 reply within 500 ms.
                Client.Send(372, 4);
                Assert.Null(Client.Receive(485, 500));

                Client.Send(373, 4);
                Assert.Equal(4, Client.Expect(462).PopInt());
                // Enabling marks the row activated with a non-zero activated_stamp, the column the
                // expiry test below works from.
                Assert.Equal(1, Count("user_effects WHERE user_id = @p0 AND effect_id = 4 AND is_activated = 1 AND activated_stamp > 0", Id));

                Client.Send(372, 4);
                Packet Worn = Client.Expect(485);
                // The 485 reply names the wearer by room VirtualId, not by member id.
                Assert.Equal(new[] { (int)Client.Habbo.GetRoomUser().VirtualId, 4 }, new[] { Worn.PopInt(), Worn.PopInt() });

                Client.Send(372, -1);
                Packet Off = Client.Expect(485);
                Off.PopInt();
                // Taking the effect off is sent and echoed as -1, while the effects table holds 0
                // as its current effect.
                Assert.Equal(-1, Off.PopInt());
                Assert.Equal(0u, Client.Habbo.GetEffectsTable().CurrentEffectId);
            }
        }

        [Fact]
        public void EnabledEffectRunsOutAfterItsSeconds()
        {
            uint Id = Member(106);
            // Seconds since 1970 in UTC, the scale used for the stamps given to the rows below.
            double Stamp = (DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds;
            // Effect 4 was enabled 61 seconds ago with 60 to run, so it has run out; effect 5 was
            // enabled 30 seconds ago and has about 30 left; effect 6 was never enabled.
            HotelFixture.Execute("INSERT INTO user_effects (user_id, effect_id, total_duration, is_activated, activated_stamp) VALUES (@p0, 4, 60, 1, @p1), (@p0, 5, 60, 1, @p2), (@p0, 6, 60, 0, 0)", Id, Stamp - 61, Stamp - 30);
            using (TestClient Client = TestClient.SignIn(Id))
            {
                Packet Effects = Client.Expect(460);
                // Only two effects are listed because the expired effect 4 is left out.
                Assert.Equal(2, Effects.PopInt());
                Assert.Equal(new[] { 5, 60, 0 }, new[] { Effects.PopInt(), Effects.PopInt(), Effects.PopInt() });
                // The time left, 60 - 30 = 30 at insert time, is checked as a range because
                // seconds pass between the insert and the sign-in.
                Assert.InRange(Effects.PopInt(), 25, 31);
                // The effect that was never enabled differs in its third int and has -1 where an
                // enabled one has its time left.
                Assert.Equal(new[] { 6, 60, 1, -1 }, new[] { Effects.PopInt(), Effects.PopInt(), Effects.PopInt(), Effects.PopInt() });
                // The expired row is deleted, not just left out of the list.
                Assert.Equal(0, Count("user_effects WHERE user_id = @p0 AND effect_id = 4", Id));
            }
        }

        [Fact]
        public void CataloguePurchaseChargesOnceAndDeliversEachCopy()
        {
            uint Id = Member(107, Credits: 10);
            // One catalogue entry sells three copies of base 2 for 4 credits in all; the member
            // holds 10 credits.
            HotelFixture.Execute("INSERT INTO catalog_items (id, page_id, item_ids, catalog_name, cost_credits, cost_pixels, amount) VALUES (50, 1, 2, 'three_posters', 4, 0, 3)");
            // Pages are reloaded after each change to the catalogue tables (here, after adding
            // page 3 and in finally) so the manager serves what the tables hold.
            DuckEnvironment.CatalogueManager.LoadPages();
            try
            {
                using (TestClient Client = TestClient.SignIn(Id))
                {
                    Client.Send(101);
                    Packet Index = Client.Expect(126);
                    // The index begins with the root node; for this rank 1 member it does not
                    // contain the text "Staff".
                    Assert.Equal(new object[] { 1, 0, 0, -1, "catalog.page.root", 1, 1 },
                        new object[] { Index.PopInt(), Index.PopInt(), Index.PopInt(), Index.PopInt(), Index.PopString(), Index.PopInt(), Index.PopInt() });
                    Index.PopInt(); Index.PopInt(); Index.PopInt();
                    Assert.Equal("Furni", Index.PopString());
                    Assert.DoesNotContain("Staff", Index.Text);
                    Client.Send(102, 1);
                    Assert.Contains("plain_poster", Client.Expect(127).Text);
                    // Page 3 is added while the member is online, and after the reload the next
                    // page request already finds it.
                    HotelFixture.Execute("INSERT INTO catalog_pages (id, caption, page_layout, page_headline, page_text1, page_text_details) VALUES (3, 'Music', 'soundmachine', 'music', 'Tunes', 'Details')");
                    DuckEnvironment.CatalogueManager.LoadPages();
                    Client.Send(102, 3);
                    Packet Music = Client.Expect(127);
                    // The fields follow the new row: id 3, the soundmachine layout, the music
                    // headline, then page_text1 and page_text_details, with the other values
                    // filled in by the server.
                    Assert.Equal(new object[] { 3, "soundmachine", 2, "music", "", 2, "Tunes", "Details", 0 },
                        new object[] { Music.PopInt(), Music.PopString(), Music.PopInt(), Music.PopString(), Music.PopString(), Music.PopInt(), Music.PopString(), Music.PopString(), Music.PopInt() });

                    Client.Send(100, 1, 50, "");
                    // Charged once: 10 - 4 = 6. Charging each copy would cost 12, more than the 10
                    // credits held.
                    Assert.Equal("6", Client.Expect(6).PopString());
                    Assert.Equal(2, Client.Expect(67).PopInt());
                    // Each of the three copies arrives as its own new-item notice, and each notice
                    // starts 1, 2, 1.
                    for (int i = 0; i < 3; i++)
                        Assert.Equal(new[] { 1, 2, 1 }, Client.ReceiveNewItem()[..3]);
                    Assert.Equal(6, Convert.ToInt32(Column("credits", Id)));
                    // Three item rows, one per copy, all in no room.
                    Assert.Equal(3, Count("items WHERE user_id = @p0 AND base_id = 2 AND room_id = 0", Id));
                    Client.Clear();
                    Client.Send(404);
                    Client.Expect(140);
                    Packet Wall = Client.Expect(140);
                    Wall.PopString(); Wall.PopInt(); Wall.PopInt();
                    // The wall list count is now 3, one per copy.
                    Assert.Equal(3, Wall.PopInt());

                    Client.Send(3030, 1);
                    Packet CanSend = Client.Expect(622);
                    // The 3030 request for 1 is answered with 1 and 0, and the 3007 string comes
                    // back unchanged in 827.
                    Assert.Equal(new[] { 1, 0 }, new[] { CanSend.PopInt(), CanSend.PopInt() });
                    Client.Send(3007, "a0 pet3");
                    Assert.Equal("a0 pet3", Client.Expect(827).PopString());
                }
            }
            finally
            {
                // Removing the test row and page, then reloading, leaves the catalogue as other
                // tests expect it.
                HotelFixture.Execute("DELETE FROM catalog_items WHERE id = 50");
                HotelFixture.Execute("DELETE FROM catalog_pages WHERE id = 3");
                DuckEnvironment.CatalogueManager.LoadPages();
            }
        }

        [Fact]
        public void PurchaseShortOfFundsOrOffThePageChargesNothing()
        {
            // 2 credits and 0 pixels are too little for both catalogue items tried below.
            uint Id = Member(108, Credits: 2, Pixels: 0);
            using (TestClient Client = TestClient.SignIn(Id))
            {
                Client.Send(100, 1, 1, "");
                Packet Refused = Client.Expect(68);
                // Both purchases are refused with a 68 reply; the two flags read true, false for
                // item 1 and false, true for item 9, the effect from the test above.
                Assert.Equal(new[] { true, false }, new[] { Refused.PopBool(), Refused.PopBool() });
                Client.Send(100, 1, 9, "");
                Refused = Client.Expect(68);
                Assert.Equal(new[] { false, true }, new[] { Refused.PopBool(), Refused.PopBool() });

                Client.Send(100, 2, 10, "");
                Client.Send(100, 2, 2, "");
                // Neither request naming page 2 gets a 67 reply within 500 ms.
                Assert.Null(Client.Receive(67, 500));
                Assert.Equal(2, Convert.ToInt32(Column("credits", Id)));
                // Items and effects are added together, so the sum is 0 only if neither kind of
                // purchase delivered anything.
                Assert.Equal(0, Count("items WHERE user_id = @p0", Id) + Count("user_effects WHERE user_id = @p0", Id));
            }
        }

        [Fact]
        public void FriendRequestAcceptChatInviteAndRemove()
        {
            // Alice and Bob are both online, so the replies to each side can be read.
            uint A = Member(110), B = Member(111);
            using (TestClient Alice = TestClient.SignIn(A))
            using (TestClient Bob = TestClient.SignIn(B))
            {
                Alice.Send(41, "member111");
                Packet Search = Alice.Expect(435);
                // The search for an exact username answers 0, then 1, then member 111 and its
                // name.
                Assert.Equal(0, Search.PopInt());
                Assert.Equal(1, Search.PopInt());
                Assert.Equal(111, Search.PopInt());
                Assert.Equal("member111", Search.PopString());

                // A request to an online member reaches them at once as 132, with the sender's id
                // and name.
                Alice.Send(39, "member111");
                Packet Asked = Bob.Expect(132);
                Assert.Equal(110, Asked.PopInt());
                Assert.Equal("member110", Asked.PopString());

                // Bob accepts one request, from A; both sides get a 13 update with 0 in third
                // place and the other member's id.
                Bob.Send(37, 1, A);
                Packet Added = Bob.Expect(13);
                Assert.Equal(new[] { 0, 1, 0, 110 }, new[] { Added.PopInt(), Added.PopInt(), Added.PopInt(), Added.PopInt() });
                Packet AddedToo = Alice.Expect(13);
                Assert.Equal(new[] { 0, 1, 0, 111 }, new[] { AddedToo.PopInt(), AddedToo.PopInt(), AddedToo.PopInt(), AddedToo.PopInt() });
                // The friendship is stored as two rows, one in each direction, and the request row
                // is gone.
                Assert.Equal(2, Count("user_friends WHERE (user_id = @p0 AND friend_id = @p1) OR (user_id = @p1 AND friend_id = @p0)", A, B));
                Assert.Equal(0, Count("user_friendrequests WHERE to_id = @p0", B));

                Alice.Send(12);
                Packet List = Alice.Expect(12);
                // The seventh int of the friend list is Bob's id 111, and his name follows.
                Assert.Equal(new[] { 300, 300, 800, 1100, 0, 1, 111 }, new[] { List.PopInt(), List.PopInt(), List.PopInt(), List.PopInt(), List.PopInt(), List.PopInt(), List.PopInt() });
                Assert.Equal("member111", List.PopString());
                List.PopInt();
                // The flag after the friend entry is true while Bob is signed in.
                Assert.True(List.PopBool());
                Packet NoRequests = Alice.Expect(314);
                NoRequests.PopInt();
                // The list is followed by a 314 reply whose count is 0, since the only request was
                // accepted.
                Assert.Equal(0, NoRequests.PopInt());

                Alice.Send(33, B, "hello bob");
                Packet Chat = Bob.Expect(134);
                Assert.Equal(110, Chat.PopInt());
                Assert.Equal("hello bob", Chat.PopString());
                // The invite names one recipient, B, before the text.
                Alice.Send(34, 1, B, "come over");
                Packet Invite = Bob.Expect(135);
                Assert.Equal(110, Invite.PopInt());
                Assert.Equal("come over", Invite.PopString());

                Alice.Send(40, 1, B);
                Packet Gone = Bob.Expect(13);
                // Removal sends the same 13 update with -1 where accepting sent 0, and deletes
                // both rows.
                Assert.Equal(new[] { 0, 1, -1, 110 }, new[] { Gone.PopInt(), Gone.PopInt(), Gone.PopInt(), Gone.PopInt() });
                Alice.Expect(13);
                Assert.Equal(0, Count("user_friends WHERE user_id IN (@p0, @p1)", A, B));
            }
        }

        [Fact]
        public void RepeatedRequestsKeepOneRowAndBothCanSignIn()
        {
            uint A = Member(118), B = Member(119);
            using (TestClient Alice = TestClient.SignIn(A))
            {
                Alice.Send(39, "member119");
                Alice.Send(39, "member119");
                // The duplicate request must neither close the connection nor add a second row.
                Assert.False(Alice.IsClosedByServer(500));
                Assert.Equal(1, Count("user_friendrequests WHERE from_id = @p0 AND to_id = @p1", A, B));

                using (TestClient Bob = TestClient.SignIn(B))
                {
                    Bob.Send(12);
                    Packet Requests = Bob.Expect(314);
                    Requests.PopInt();
                    Assert.Equal(1, Requests.PopInt());
                    // Accepting here clears the single stored request.
                    Bob.Send(37, 1, A);
                    Bob.Expect(13);

                    // A friend is not asked again.
                    Alice.Send(39, "member119");
                    // Once the two are friends, another request is neither delivered nor stored.
                    Assert.Null(Bob.Receive(132, 500));
                    Assert.Equal(0, Count("user_friendrequests WHERE to_id = @p0", B));
                }
            }
            // With both members signed in again after their sessions ended, the two friendship
            // rows are still there.
            using (TestClient.SignIn(A))
            using (TestClient.SignIn(B))
                Assert.Equal(2, Count("user_friends WHERE (user_id = @p0 AND friend_id = @p1) OR (user_id = @p1 AND friend_id = @p0)", A, B));
        }

        [Fact]
        public void DeniedRequestGoesAndOfflineMemberKeepsRequestForLater()
        {
            uint A = Member(112), B = Member(113);
            using (TestClient Alice = TestClient.SignIn(A))
            {
                Alice.Send(39, "member113");
                // Bob is offline, so the request is only stored; the wait makes sure the row
                // exists before Alice disconnects.
                Assert.True(System.Threading.SpinWait.SpinUntil(() => Count("user_friendrequests WHERE from_id = @p0 AND to_id = @p1", A, B) == 1, 2000));
            }
            using (TestClient Bob = TestClient.SignIn(B))
            {
                Bob.Send(12);
                Bob.Expect(12);
                Packet Requests = Bob.Expect(314);
                Requests.PopInt();
                // After the friend list, the 314 reply carries one request, from member 112.
                Assert.Equal(new[] { 1, 112 }, new[] { Requests.PopInt(), Requests.PopInt() });

                // 38 denies the request: its row goes and no friendship row is written.
                Bob.Send(38, 1, A);
                Assert.True(System.Threading.SpinWait.SpinUntil(() => Count("user_friendrequests WHERE to_id = @p0", B) == 0, 2000));
                Assert.Equal(0, Count("user_friends WHERE user_id = @p0", B));
            }
        }

        [Fact]
        public void FirstSignInUnlocksTheLoginAchievementAndTheListShowsIt()
        {
            // Without a login_day set, this sign-in counts as the first.
            uint Id = Member(114, FirstSignIn: true);
            using (TestClient Client = TestClient.SignIn(Id))
            {
                Packet Unlocked = Client.Expect(437);
                // Achievement 3 reaches level 1 at sign-in, bringing a badge, an achievement row,
                // a score of 50 and 100 + 10 = 110 pixels.
                Assert.Equal(new[] { 3, 1 }, new[] { Unlocked.PopInt(), Unlocked.PopInt() });
                Assert.Equal(1, Count("user_badges WHERE user_id = @p0 AND badgecode = 'ACH_Login1'", Id));
                Assert.Equal(1, Count("user_achievements WHERE user_id = @p0 AND achievement_id = 3 AND level = 1", Id));
                Assert.Equal(50, Convert.ToInt32(Column("score", Id)));
                Assert.Equal(110, Convert.ToInt32(Column("pixels", Id)));

                Client.Send(370);
                Packet List = Client.Expect(436);
                // The list covers every loaded achievement; its first entry shows achievement 3 at
                // its next level, 2, with the next badge code.
                Assert.Equal(DuckEnvironment.AchievementManager.Achievements.Count, List.PopInt());
                Assert.Equal(new[] { 3, 2 }, new[] { List.PopInt(), List.PopInt() });
                Assert.Equal("ACH_Login2", List.PopString());
            }
            using (TestClient Again = TestClient.SignIn(Id))
            {
                // A second sign-in on the same day raises nothing and pays nothing.
                Assert.Null(Again.Receive(437, 500));
                Assert.Equal(110, Convert.ToInt32(Column("pixels", Id)));
            }

            // Signed in yesterday as well: level 2 pays the reward of level 2 (10 x 2).
            HotelFixture.Execute("UPDATE users SET login_day = @p1 WHERE id = @p0", Id, DateTime.Now.AddDays(-1).DayOfYear);
            using (TestClient Next = TestClient.SignIn(Id))
            {
                Packet Unlocked = Next.Expect(437);
                Assert.Equal(new[] { 3, 2 }, new[] { Unlocked.PopInt(), Unlocked.PopInt() });
                // 110 + 20 = 130 pixels.
                Assert.Equal(130, Convert.ToInt32(Column("pixels", Id)));
            }

            // A login day later in the year than today was last year: the streak starts over.
            HotelFixture.Execute("UPDATE users SET login_day = @p1, following_logins = 5 WHERE id = @p0", Id, DateTime.Now.DayOfYear + 1);
            // login_day holds only a day of the year, so a day later than today has to be last
            // year; the sign-in resets it to today and the streak from 5 to 1.
            using (TestClient.SignIn(Id))
                Assert.Equal((DateTime.Now.DayOfYear, 1), (Convert.ToInt32(Column("login_day", Id)), Convert.ToInt32(Column("following_logins", Id))));
        }

        [Fact]
        public void QuestAcceptAdvanceCompleteNextAndCancel()
        {
            uint Id = Member(115), Other = Member(116);
            using (TestClient Client = TestClient.SignIn(Id))
            {
                Client.Send(3101);
                // The first int of the 800 reply is 2.
                Assert.Equal(2, Client.Expect(800).PopInt());

                // Accepting quest 12 answers 802 with "social" and stores 12 as current_quest_id.
                Client.Send(3102, 12);
                Assert.Equal("social", Client.Expect(802).PopString());
                Assert.True(System.Threading.SpinWait.SpinUntil(() => Convert.ToUInt32(Column("current_quest_id", Id)) == 12, 2000));

                // A friend request to member 116 completes quest 12, answered with 801 and
                // "social", then 438.
                Client.Send(39, "member116");
                Assert.Equal("social", Client.Expect(801).PopString());
                // 438 carries the new balance of 110; minus the starting 100, that is a reward of
                // 10.
                Assert.Equal(10, Client.Expect(438).PopInt() - 100);
                Assert.Equal(1, Count("user_quests WHERE user_id = @p0 AND quest_id = 12", Id));
                // Completing writes a user_quests row and clears current_quest_id.
                Assert.Equal(0u, Convert.ToUInt32(Column("current_quest_id", Id)));

                // The same action no longer counts: there is no 801, and pixels stay at 110.
                Client.Send(39, "member116");
                Assert.Null(Client.Receive(801, 500));
                Assert.Equal(110, Convert.ToInt32(Column("pixels", Id)));

                Client.Send(3107);
                Client.Expect(802);
                // 3107 answers 802 and makes quest 11 the current one.
                Assert.True(System.Threading.SpinWait.SpinUntil(() => Convert.ToUInt32(Column("current_quest_id", Id)) == 11, 2000));

                Client.Send(3106);
                Client.Expect(803);
                // 3106 answers 803 and sets the current quest back to 0.
                Assert.True(System.Threading.SpinWait.SpinUntil(() => Convert.ToUInt32(Column("current_quest_id", Id)) == 0, 2000));
            }
        }
    }
}
