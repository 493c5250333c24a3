/*
 * Drives the hotel server over TCP through TestClient connections and checks the replies each
 * client receives, the database rows the actions leave, and the in-memory Room state. Helpers wrap
 * the usual sequences: CreateRoom sends 29 and reads the new room id from 59, and Enter sends 391,
 * waits for 69 and hands off to Load, which sends the three ready messages and reads the member's
 * VirtualId from the second 28. WaitFor polls a client in 100 ms slices until a predicate accepts
 * a packet, and Shows and Listing parse status and navigator replies in field order. Tests seed
 * items or rows through HotelFixture before signing in, and the navigator test restores what it
 * seeded in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using DuckEmulator.HabboHotel.Outside.Rooms;
using Xunit;

namespace DuckEmulator.Tests
{
    /// <summary>
    /// Rooms over TCP: navigator, entry, life in a room, owner tools, furniture, rollers and
    /// trading. Members: 1 test1, 2 test2 (female), 3 test3, 4 staff (rank 3). The model is
    /// model_a: floor x 1..5, y 1..5, door (0,3) turned 2.
    /// </summary>
    [Collection("Hotel")]
    public class RoomTests
    {
        /// <summary>
        /// Sends 29 with the name and model_a and returns the first int of the 59 reply as the room
        /// id. The owner is not put in the room, so Enter has to follow before anything that needs
        /// presence.
        /// </summary>
        private static uint CreateRoom(TestClient Owner, string Name)
        {
            Owner.Send(29, Name, "model_a");
            return (uint)Owner.Expect(59).PopInt();
        }

        /// <summary>
        /// 391 into a room that lets the member straight in, then the load; gives the VirtualId.
        /// </summary>
        private static int Enter(TestClient Client, uint RoomId, string Password = "")
        {
            // Drains pending messages first, so replies left from an earlier room can't satisfy
            // the Expect calls that follow.
            Client.Clear(50);
            // A room that rings a doorbell, asks a password or is full answers without 69, so the
            // Expect below fails; those cases are sent by hand in the tests.
            Client.Send(391, RoomId, Password);
            Client.Expect(69);
            return Load(Client);
        }

        /// <summary>
        /// 215, 390, 126 as the client sends them once the room is ready; gives the VirtualId.
        /// </summary>
        private static int Load(TestClient Client)
        {
            // The entry test shows 215 answered by 297, 390 by 31 and 470, and 126 by the user,
            // item, rights and status burst, so Load waits only for the messages it parses.
            Client.Send(215);
            Client.Send(390);
            Client.Send(126);
            // The first 28 is not inspected; the second carries the member's own record.
            Client.Expect(28);
            Packet Self = Client.Expect(28);
            // Two ints, the name and two more strings come before the VirtualId; for the owner in
            // the entry test the two ints are 1 and 1 and the name is test1.
            Self.PopInt();
            Self.PopInt();
            Self.PopString();
            Self.PopString();
            Self.PopString();
            int VirtualId = Self.PopInt();
            // Waiting for the status 34 means the user is placed before callers start walking or
            // chatting; the short Clear then removes the tail of entry messages.
            Client.Expect(34);
            Client.Clear(50);
            return VirtualId;
        }

        /// <summary>
        /// Packets with the right id that Match rejects are discarded, so a later one can still
        /// satisfy it; null comes back once the budget is spent, which is about 50 polls of 100 ms
        /// at the 5000 default when nothing arrives. A Match that pops fields consumes them, so a
        /// caller reads the returned packet on from where Match stopped.
        /// </summary>
        private static Packet WaitFor(TestClient Client, uint Id, Func<Packet, bool> Match, int Milliseconds = 5000)
        {
            Stopwatch Watch = Stopwatch.StartNew();
            while (Watch.ElapsedMilliseconds < Milliseconds)
            {
                Packet Found = Client.Receive(Id, 100);
                if (Found != null && Match(Found))
                    return Found;
            }
            return null;
        }

        /// <summary>
        /// Whether a status message (34) shows the user on the tile.
        /// </summary>
        private static bool Shows(Packet Status, int VirtualId, int X, int Y)
        {
            // Every entry is read in full (id, x, y, a string, two ints, a string) even when it
            // doesn't match, since fields are consumed in order and the next entry starts only
            // after them. A count of 0 gives false; a message with two users where the second is
            // VirtualId on (X, Y) gives true after 14 fields.
            int Count = Status.PopInt();
            for (int i = 0; i < Count; i++)
            {
                int Id = Status.PopInt(), PX = Status.PopInt(), PY = Status.PopInt();
                Status.PopString();
                Status.PopInt();
                Status.PopInt();
                Status.PopString();
                if (Id == VirtualId && PX == X && PY == Y)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Watcher may be Client itself. An unreachable tile fails the assertion after five
        /// seconds, so tests that expect no movement send 75 directly instead.
        /// </summary>
        private static void WalkTo(TestClient Client, TestClient Watcher, int VirtualId, int X, int Y)
        {
            Client.Send(75, X, Y);
            Assert.NotNull(WaitFor(Watcher, 34, P => Shows(P, VirtualId, X, Y)));
        }

        /// <summary>
        /// Skips the leading user id of a talk or shout and returns its text.
        /// </summary>
        private static string TextAfterId(Packet Message)
        {
            Message.PopInt();
            return Message.PopString();
        }

        /// <summary>
        /// A 451 reply echoes the listing kind and query first, then the room count; the navigator
        /// test uses kinds 5, 6, 4, 12, 8 and 7.
        /// </summary>
        private static int Listing(Packet Message, int Kind, string Query)
        {
            Assert.Equal(Kind, Message.PopInt());
            Assert.Equal(Query, Message.PopString());
            return Message.PopInt();
        }

        /// <summary>
        /// The row gets no room_id, and placing it with 90 later sets one. The tests use separate
        /// id blocks (7001–7006, 7011–7012, 7021–7024, 7031–7033, 7041–7042), so no two tests
        /// insert the same id.
        /// </summary>
        private static void GiveItem(uint Id, uint UserId, uint BaseId, string ExtraData = "0")
        {
            HotelFixture.Execute("INSERT INTO items (id, user_id, base_id, extra_data) VALUES (@p0, @p1, @p2, @p3)", Id, UserId, BaseId, ExtraData);
        }

        /// <summary>
        /// Only State and Password vary; the name is fixed to Entry hall, the entry test's room
        /// name, and the user limit to 25 with no tags and zeroed flags.
        /// </summary>
        private static void SaveSettings(TestClient Owner, uint RoomId, int State, string Password)
        {
            Owner.Send(401, RoomId, "Entry hall", "", State, Password, 25, 0, 0, false, false, false, false, 0, 0);
            Owner.Expect(467);
        }

        private static object Column(string Column, uint RoomId)
        {
            return HotelFixture.Scalar("SELECT " + Column + " FROM private_rooms WHERE id = @p0", RoomId);
        }

        /// <summary>
        /// Seeds a two-way friendship between members 1 and 2 and public room 2, reloads the public
        /// room list so the navigator sees it, and removes all of these in finally whatever the
        /// outcome.
        /// </summary>
        [Fact]
        public void NavigatorListsRoomsFavouritesEventsAndSearches()
        {
            HotelFixture.Execute("INSERT INTO user_friends (user_id, friend_id) VALUES (1, 2), (2, 1)");
            HotelFixture.Execute("INSERT INTO public_rooms (id, private_room_id, image, public_category) VALUES (2, 2, 'closed', 9)");
            DuckEnvironment.NavigatorManager.LoadPubRooms();
            try
            {
                using (TestClient One = TestClient.SignIn(1))
                using (TestClient Two = TestClient.SignIn(2))
                {
                    One.Send(387);
                    Packet Can = One.Expect(512);
                    Assert.Equal(0, Can.PopInt());
                    Assert.Equal(50, Can.PopInt());

                    uint RoomId = CreateRoom(One, "Navigator den");
                    One.Send(434);
                    Packet Own = One.Expect(451);
                    // The own-rooms count is compared with the database, not a constant, because
                    // other tests in this class create rooms for test1 and leave them.
                    Assert.Equal(Convert.ToInt32(HotelFixture.Scalar("SELECT COUNT(*) FROM private_rooms WHERE owner = 'test1'")), Listing(Own, 5, ""));
                    Assert.Contains("Navigator den", Own.Text);

                    // Member 2 enters public room 1 so the public listing below reports one user
                    // there.
                    Two.EnterRoom(1);
                    One.Send(380);
                    Packet Publics = One.Expect(450);
                    Assert.Equal(2, Publics.PopInt());
                    // The category's fields, then the Lobby's up to its user count.
                    foreach (char Field in "ISSSISSIIIIISSISSI")
                        if (Field == 'I') Publics.PopInt(); else Publics.PopString();
                    Assert.Equal(1, Publics.PopInt());
                    One.Send(151);
                    Assert.Equal(3, One.Expect(221).PopInt());

                    // Adding with 19 echoes the room id and true in 459; removing with 20 echoes
                    // false, and the favourites row is gone as the zero count below shows.
                    One.Send(19, RoomId);
                    Packet Added = One.Expect(459);
                    Assert.Equal((int)RoomId, Added.PopInt());
                    Assert.True(Added.PopBool());
                    One.Send(435);
                    Packet Favourites = One.Expect(451);
                    Assert.Equal(1, Listing(Favourites, 6, ""));
                    Assert.Contains("Navigator den", Favourites.Text);
                    One.Send(20, RoomId);
                    Added = One.Expect(459);
                    Added.PopInt();
                    Assert.False(Added.PopBool());
                    Assert.Equal(0L, Convert.ToInt64(HotelFixture.Scalar("SELECT COUNT(*) FROM user_favorites WHERE user_id = 1")));

                    // Clear comes before 384 so the 455 read next is the answer to setting the
                    // home room, which also writes users.home_room.
                    One.Clear();
                    One.Send(384, RoomId);
                    Assert.Equal((int)RoomId, One.Expect(455).PopInt());
                    Assert.Equal(RoomId, Convert.ToUInt32(HotelFixture.Scalar("SELECT home_room FROM users WHERE id = 1")));

                    // Test1 enters its own room so member 2, a friend, finds it among friends'
                    // rooms with 433 and under category "0" with 430.
                    Enter(One, RoomId);
                    Two.Send(433);
                    Packet Friends = Two.Expect(451);
                    Assert.Equal(1, Listing(Friends, 4, ""));
                    Assert.Contains("Navigator den", Friends.Text);
                    Two.Send(430, "0");
                    Packet Category = Two.Expect(451);
                    Assert.True(Category.PopBool());
                    Assert.Equal("0", Category.PopString());
                    Assert.Contains("Navigator den", Category.Text);

                    // The int after the description is how many tags follow, as the event test
                    // sends 0 with none; WaitFor skips any 370 that doesn't carry this event's
                    // name.
                    One.Send(346, 0, "Quiz night", "Questions", 1, "fun");
                    Assert.NotNull(WaitFor(One, 370, P => P.Text.Contains("Quiz night")));
                    Two.Send(439, "-1");
                    Packet Events = Two.Expect(451);
                    Assert.Equal(1, Listing(Events, 12, "-1"));
                    Assert.Contains("Quiz night", Events.Text);
                    // The one tag listed is fun, the only tag given to anything in this test.
                    Two.Send(382);
                    Packet Tags = Two.Expect(452);
                    Assert.Equal(1, Tags.PopInt());
                    Assert.Equal("fun", Tags.PopString());

                    // With a second room, searching Navigator gives 3 rooms, while the partial
                    // word Nav gives 0.
                    CreateRoom(One, "Navigator nook");
                    Two.Send(437, "Navigator");
                    Packet Found = Two.Expect(451);
                    Assert.Equal(3, Listing(Found, 8, "Navigator"));
                    Assert.Contains("Navigator den", Found.Text);
                    Two.Send(437, "Nav");
                    Assert.Equal(0, Listing(Two.Expect(451), 8, "Nav"));

                    // 347 ends the event and 53 leaves the room, answered by 18; 436 then lists
                    // the one room visited.
                    One.Send(347);
                    One.Send(53);
                    One.Expect(18);
                    One.Send(436);
                    Packet Visited = One.Expect(451);
                    Assert.Equal(1, Listing(Visited, 7, ""));
                    Assert.Contains("Navigator den", Visited.Text);
                }
            }
            finally
            {
                // Public room 2 is deleted and the list reloaded, so the navigator is back to its
                // seeded rooms for other tests in the Hotel collection.
                HotelFixture.Execute("DELETE FROM user_friends WHERE user_id IN (1, 2)");
                HotelFixture.Execute("UPDATE users SET home_room = 0 WHERE id = 1");
                HotelFixture.Execute("DELETE FROM public_rooms WHERE id = 2");
                DuckEnvironment.NavigatorManager.LoadPubRooms();
            }
        }

        /// <summary>
        /// Walks the whole entry sequence by hand and asserts each reply in order, then checks
        /// visits, leaving, doorbell and password states set through SaveSettings.
        /// </summary>
        [Fact]
        public void EntryFollowsDoorbellPasswordAndLeavesToTheHotelView()
        {
            using (TestClient Owner = TestClient.SignIn(1))
            using (TestClient Guest = TestClient.SignIn(2))
            using (TestClient Other = TestClient.SignIn(3))
            {
                uint RoomId = CreateRoom(Owner, "Entry hall");
                // The owner's 391 is answered with 19 before 69; Enter never reads 19 and relies
                // on Load's Clear to drop it.
                Owner.Send(391, RoomId, "");
                Owner.Expect(19);
                Owner.Expect(69);
                Owner.Send(215);
                Owner.Expect(297);
                Owner.Send(390);
                Owner.Expect(31);
                Owner.Expect(470);
                Owner.Send(126);
                // The room was just created, so the first 28 starts with 0; the second holds the
                // owner's own record.
                Assert.Equal(0, Owner.Expect(28).PopInt());
                Packet Self = Owner.Expect(28);
                Assert.Equal(1, Self.PopInt());
                Assert.Equal(1, Self.PopInt());
                Assert.Equal("test1", Self.PopString());
                Self.PopString();
                Self.PopString();
                // OwnerId comes from the same position Load reads the VirtualId from.
                int OwnerId = Self.PopInt();
                Assert.Equal(0, Self.PopInt());
                Assert.Equal(3, Self.PopInt());
                // Both 32 and 45 start with 0 in a new room; the path test later reads 3 from 32
                // after placing three items.
                Assert.Equal(0, Owner.Expect(32).PopInt());
                Assert.Equal(0, Owner.Expect(45).PopInt());
                Packet Rights = Owner.Expect(471);
                Assert.True(Rights.PopBool());
                Assert.Equal(1, Rights.PopInt());
                Assert.True(Rights.PopBool());
                Assert.Contains("Entry hall", Owner.Expect(454).Text);
                // One user, the owner, is listed; after the string both ints read 2, the same as
                // the turn of model_a's door in the class summary.
                Packet Status = Owner.Expect(34);
                Assert.Equal(1, Status.PopInt());
                Assert.Equal(OwnerId, Status.PopInt());
                Status.PopInt();
                Status.PopInt();
                Status.PopString();
                Assert.Equal(2, Status.PopInt());
                Assert.Equal(2, Status.PopInt());

                // Visits are read before and after, so the check holds whatever earlier tests
                // added; entering raises room_visits by exactly one.
                int Visits = Convert.ToInt32(HotelFixture.Scalar("SELECT room_visits FROM users WHERE id = 2"));
                int GuestId = Enter(Guest, RoomId);
                Assert.Contains("test2", Owner.Expect(28).Text);
                Assert.Equal(Visits + 1, Convert.ToInt32(HotelFixture.Scalar("SELECT room_visits FROM users WHERE id = 2")));
                // The guest leaves with 53, gets 18, and the owner receives 29 carrying the
                // guest's VirtualId as a string.
                Guest.Send(53);
                Guest.Expect(18);
                Assert.Equal(GuestId.ToString(), Owner.Expect(29).PopString());

                // Doorbell: nobody there to answer, then the owner answers yes and no.
                SaveSettings(Owner, RoomId, 1, "");
                // The owner leaves first, so when the guest knocks nobody is present to answer and
                // 131 comes back.
                Owner.Send(53);
                Owner.Expect(18);
                Guest.Send(391, RoomId, "");
                Guest.Expect(131);
                Enter(Owner, RoomId);
                // With the owner back, the guest's 391 brings a 91 with an empty name while the
                // owner's 91 names test2.
                Guest.Send(391, RoomId, "");
                Assert.Equal("", Guest.Expect(91).PopString());
                Assert.Equal("test2", Owner.Expect(91).PopString());
                // 98 with true admits: the guest gets 41, then its 59 brings 69 and Load finishes
                // entry. With false the other member gets 131 and its 59 brings no 69.
                Owner.Send(98, "test2", true);
                Guest.Expect(41);
                Guest.Send(59);
                Guest.Expect(69);
                Load(Guest);
                Assert.Contains("test2", Owner.Expect(28).Text);
                Other.Send(391, RoomId, "");
                Assert.Equal("test3", Owner.Expect(91).PopString());
                Owner.Send(98, "test3", false);
                Other.Expect(131);
                Other.Send(59);
                Assert.Null(Other.Receive(69, 500));

                // Password: a wrong one sends the member home, the right one in any case lets in.
                SaveSettings(Owner, RoomId, 2, "Secret1");
                // The guest leaves before trying the password, since a password is checked on 391.
                Guest.Send(53);
                Guest.Expect(18);
                Guest.Send(391, RoomId, "wrong1");
                // A wrong password gives 33 with -100002, then 18, and a 59 afterwards brings no
                // 69.
                Assert.Equal(-100002, Guest.Expect(33).PopInt());
                Guest.Expect(18);
                Guest.Send(59);
                Assert.Null(Guest.Receive(69, 300));
                Enter(Guest, RoomId, "secret1");
                // UserCount 2 is the owner and the guest; test3 was refused.
                Assert.Equal(2, DuckEnvironment.RoomManager.GetRoom(RoomId).UserCount);
            }
        }

        [Fact]
        public void FullRoomTurnsTheNextMemberAwayButNotOwnerOrStaff()
        {
            using (TestClient Owner = TestClient.SignIn(1))
            using (TestClient Guest = TestClient.SignIn(2))
            using (TestClient Late = TestClient.SignIn(3))
            using (TestClient Staff = TestClient.SignIn(4))
            {
                uint RoomId = CreateRoom(Owner, "Crowded hall");
                Enter(Owner, RoomId);
                // The raw 401 lowers the user limit to 2, so with owner and guest inside the room
                // is full.
                Owner.Send(401, RoomId, "Crowded hall", "", 0, "", 2, 0, 0, false, false, false, false, 0, 0);
                Owner.Expect(467);
                Enter(Guest, RoomId);
                // The late member gets 224 with true, then 18, and no 69.
                Late.Send(391, RoomId, "");
                Assert.True(Late.Expect(224).PopBool());
                Late.Expect(18);
                Assert.Null(Late.Receive(69, 300));
                // Staff enters even so, and the owner gets back in after leaving, which makes 3
                // users against a limit of 2.
                Enter(Staff, RoomId);
                Owner.Send(53);
                Owner.Expect(18);
                Enter(Owner, RoomId);
                Assert.Equal(3, DuckEnvironment.RoomManager.GetRoom(RoomId).UserCount);
            }
        }

        [Fact]
        public void ChatGesturesRatingAndWalkingReachTheRoom()
        {
            using (TestClient Owner = TestClient.SignIn(1))
            using (TestClient Guest = TestClient.SignIn(2))
            {
                uint RoomId = CreateRoom(Owner, "Chat corner");
                int OwnerId = Enter(Owner, RoomId);
                int GuestId = Enter(Guest, RoomId);

                // The 24 carries the speaker's VirtualId, the text unchanged including ':)', and
                // then an int of 1.
                Owner.Send(52, "hello there :)");
                Packet Talk = Guest.Expect(24);
                Assert.Equal(OwnerId, Talk.PopInt());
                Assert.Equal("hello there :)", Talk.PopString());
                Assert.Equal(1, Talk.PopInt());
                Owner.Send(55, "HEY");
                Assert.Equal("HEY", TextAfterId(Guest.Expect(26)));

                // The first word of a 56 names the target and only the rest of the text is
                // delivered; the sender gets its own 25 copy, and an unknown name gets 161
                // instead.
                Guest.Send(56, "test1 psst");
                Packet Whisper = Owner.Expect(25);
                Assert.Equal(GuestId, Whisper.PopInt());
                Assert.Equal("psst", Whisper.PopString());
                Guest.Expect(25);
                Guest.Send(56, "nobody psst");
                Assert.Equal("User not in room.", Guest.Expect(161).PopString());

                // After 319 the guest gets 419 true and no longer hears test1, while test1 still
                // gets its own 24; 322 undoes it with 419 carrying 3 and talk reaches the guest
                // again.
                Guest.Send(319, "test1");
                Assert.True(Guest.Expect(419).PopBool());
                Owner.Send(52, "unheard");
                Owner.Expect(24);
                Assert.Null(Guest.Receive(24, 500));
                Guest.Send(322, "test1");
                Assert.Equal(3, Guest.Expect(419).PopInt());
                Owner.Send(52, "heard");
                Assert.Equal("heard", TextAfterId(Guest.Expect(24)));

                // 317 and 318 set the flag broadcast in 361 to true and then false, each with the
                // guest's VirtualId.
                Guest.Send(317);
                Packet Typing = Owner.Expect(361);
                Assert.Equal(GuestId, Typing.PopInt());
                Assert.True(Typing.PopBool());
                Guest.Send(318);
                Typing = Owner.Expect(361);
                Typing.PopInt();
                Assert.False(Typing.PopBool());

                // 93 with 2 reaches the owner as 480 with the guest's id and 2; 94 ends it with
                // 481.
                Guest.Send(93, 2);
                Packet Dance = Owner.Expect(480);
                Assert.Equal(GuestId, Dance.PopInt());
                Assert.Equal(2, Dance.PopInt());
                Guest.Send(94);
                Assert.Equal(GuestId, Owner.Expect(481).PopInt());

                // The owner sees 371 as 440 with 1 and a positive second int.
                Guest.Send(371, 1);
                Packet Respect = Owner.Expect(440);
                Assert.Equal(1, Respect.PopInt());
                Assert.True(Respect.PopInt() > 0);

                // Rating counts once per member, and never for the owner.
                Guest.Send(261, RoomId);
                Assert.Equal(1, Guest.Expect(345).PopInt());
                // A repeat vote, a vote for room 0 and the owner's own vote all go unanswered
                // within 300 ms, and room_score stays at 1.
                Guest.Send(261, RoomId);
                Guest.Send(261, 0);
                Owner.Send(261, RoomId);
                Assert.Null(Guest.Receive(345, 300));
                Assert.Null(Owner.Receive(345, 300));
                Assert.Equal(1, Convert.ToInt32(Column("room_score", RoomId)));

                // 159 with 1 is answered by 228 with 1, and 263 with 1 by 350 with 1.
                Guest.Send(159, 1);
                Assert.Equal(1, Guest.Expect(228).PopInt());
                Guest.Send(263, 1);
                Assert.Equal(1, Guest.Expect(350).PopInt());

                // WaitFor keeps polling, so the status with the mv text and the later one placing
                // the guest on (3,2) may arrive any number of messages apart.
                Guest.Send(75, 3, 2);
                Assert.NotNull(WaitFor(Owner, 34, P => P.Text.Contains("mv 1,")));
                Assert.NotNull(WaitFor(Owner, 34, P => Shows(P, GuestId, 3, 2)));

                // The owner deletes the room while the guest is still walking: the walk ends.
                RoomUser Walker = DuckEnvironment.RoomManager.GetRoom(RoomId).RoomEngine.GetUser((uint)GuestId);
                // The far goal (5,5) keeps WalkingTask set while 23 deletes the room; the second
                // spin gives the walk up to 3 s to end and clear it.
                Guest.Send(75, 5, 5);
                Assert.True(SpinWait.SpinUntil(() => Walker.WalkingTask != null, 2000));
                Owner.Send(23, RoomId);
                Assert.True(SpinWait.SpinUntil(() => Walker.WalkingTask == null, 3000));
            }
        }

        /// <summary>
        /// Items at (4,4), (4,5) and (5,4) close in the corner (5,5) of the 5 by 5 floor, so no
        /// path reaches it; (0,0) lies off the floor.
        /// </summary>
        [Fact]
        public void WalkToATileNoPathReachesGoesNowhere()
        {
            for (uint Id = 7031; Id <= 7033; Id++)
                GiveItem(Id, 1, 1);
            using (TestClient Owner = TestClient.SignIn(1))
            {
                uint RoomId = CreateRoom(Owner, "Closed corner");
                int OwnerId = Enter(Owner, RoomId);
                Owner.Send(90, "7031 4 4 0");
                Owner.Send(90, "7032 4 5 0");
                Owner.Send(90, "7033 5 4 0");
                Owner.Expect(93);
                Owner.Expect(93);
                Owner.Expect(93);

                Owner.Send(75, 5, 5);
                Owner.Send(75, 0, 0);
                // No status arrives in 1.5 s, the user is still on the door tile (0,3), and GoalX
                // is -1.
                Assert.Null(Owner.Receive(34, 1500));
                RoomUser User = DuckEnvironment.RoomManager.GetRoom(RoomId).RoomEngine.GetUserByHabboId(1);
                Assert.Equal((0, 3, -1), (User.X, User.Y, User.GoalX));

                // (5,3) is still reachable, so the refused goals left the user able to move.
                WalkTo(Owner, Owner, OwnerId, 5, 3);

                // A room loaded anew reads its items back.
                Owner.Send(53);
                // The owner leaves before UnloadRoom, with a 6 s allowance on 18; after re-entry
                // only 126 is sent before 32 reports all three items.
                Owner.Expect(18, 6000);
                DuckEnvironment.RoomManager.UnloadRoom(RoomId);
                Owner.Send(391, RoomId, "");
                Owner.Expect(69);
                Owner.Send(126);
                Assert.Equal(3, Owner.Expect(32).PopInt());
            }
        }

        /// <summary>
        /// 95 and 320 take member ids from the class summary, 2 for the guest and 4 for staff, not
        /// VirtualIds.
        /// </summary>
        [Fact]
        public void KickAndBanSendMembersOutButNeverStaff()
        {
            using (TestClient Owner = TestClient.SignIn(1))
            using (TestClient Guest = TestClient.SignIn(2))
            using (TestClient Staff = TestClient.SignIn(4))
            {
                uint RoomId = CreateRoom(Owner, "Strict room");
                Enter(Owner, RoomId);
                int GuestId = Enter(Guest, RoomId);
                Enter(Staff, RoomId);

                // The guest walks off the door to (2,3) before the kick; 95 then sends 33 with
                // 4008 and 18.
                WalkTo(Guest, Owner, GuestId, 2, 3);
                Owner.Send(95, 2);
                Assert.Equal(4008, Guest.Expect(33).PopInt());
                Guest.Expect(18);

                // Aimed at staff, both 95 and 320 answer the owner with 161, and staff gets no 18
                // in a second.
                Owner.Send(95, 4);
                Assert.Equal("You can't ban this user.", Owner.Expect(161).PopString());
                Owner.Send(320, 4);
                Owner.Expect(161);
                Assert.Null(Staff.Receive(18, 1000));

                // The guest re-enters before 320 bans them: 18 ends the visit, one room_bans row
                // is written, and a later 391 gets 224 with 4, then 18 and no 69.
                Enter(Guest, RoomId);
                Owner.Send(320, 2);
                Guest.Expect(18);
                Assert.Equal(1L, Convert.ToInt64(HotelFixture.Scalar("SELECT COUNT(*) FROM room_bans WHERE room_id = @p0 AND user_id = 2", RoomId)));
                Guest.Send(391, RoomId, "");
                Assert.Equal(4, Guest.Expect(224).PopInt());
                Guest.Expect(18);
                Assert.Null(Guest.Receive(69, 300));
            }
        }

        [Fact]
        public void OwnerSavesSettingsIconAndEventsThenDeletesTheRoom()
        {
            using (TestClient Owner = TestClient.SignIn(1))
            using (TestClient Guest = TestClient.SignIn(2))
            {
                uint RoomId = CreateRoom(Owner, "Owner lounge");
                // Unloading before the rights row is inserted means the room reads that row when
                // Enter loads it again.
                DuckEnvironment.RoomManager.UnloadRoom(RoomId);
                HotelFixture.Execute("INSERT INTO private_room_rights (room_id, user_id) VALUES (@p0, 3)", RoomId);
                Enter(Owner, RoomId);
                Enter(Guest, RoomId);

                // 400 answers only the owner: 465 starts with the room id and name and lists test3
                // with rights, while the guest's 400 gets nothing.
                Owner.Send(400);
                Packet Edit = Owner.Expect(465);
                Assert.Equal((int)RoomId, Edit.PopInt());
                Assert.Equal("Owner lounge", Edit.PopString());
                Assert.Contains("test3", Edit.Text);
                Guest.Send(400);
                Assert.Null(Guest.Receive(465, 300));

                // After name, description, state 0 and empty password come limit 10, category 1, a
                // tag count of 2 with calm and tea, four flags, then 1 and 2, which return in 472
                // and as walls_type and floor_type.
                Owner.Send(401, RoomId, "Calm lounge", "A calm place", 0, "", 10, 1, 2, "calm", "tea", true, false, true, false, 1, 2);
                Assert.Equal((int)RoomId, Owner.Expect(467).PopInt());
                // The owner also gets 456, while the guest inside gets 454 with the new name and
                // 472 with false, 1 and 2.
                Owner.Expect(456);
                Assert.Contains("Calm lounge", Guest.Expect(454).Text);
                Packet Walls = Guest.Expect(472);
                Assert.False(Walls.PopBool());
                Assert.Equal(1, Walls.PopInt());
                Assert.Equal(2, Walls.PopInt());
                Assert.Equal("Calm lounge", Column("name", RoomId));
                Assert.Equal("calm,tea", Column("tags", RoomId));
                Assert.Equal((10, 1, 1, 1, 2), (Convert.ToInt32(Column("max_users", RoomId)), Convert.ToInt32(Column("category", RoomId)),
                    Convert.ToInt32(Column("allow_walkthough", RoomId)), Convert.ToInt32(Column("walls_type", RoomId)), Convert.ToInt32(Column("floor_type", RoomId))));

                // After the leading 0, background 3 and foreground 2 are stored, and the closing
                // count 1 with 0 and 5 ends up in icon_items as "0,5".
                Owner.Send(386, 0, 3, 2, 1, 0, 5);
                Packet Icon = Owner.Expect(457);
                Assert.Equal((int)RoomId, Icon.PopInt());
                Assert.True(Icon.PopBool());
                Assert.Equal((3, 2, "0,5"), (Convert.ToInt32(Column("icon_background", RoomId)), Convert.ToInt32(Column("icon_foreground", RoomId)), (string)Column("icon_items", RoomId)));

                // 345 is answered with true; the event then reaches the guest as 370 starting "1"
                // and the room id, and after 347 as a 370 starting "-1".
                Owner.Send(345);
                Assert.True(Owner.Expect(367).PopBool());
                Owner.Send(346, 0, "Tea party", "Bring cups", 1, "tea");
                Packet Event = Guest.Expect(370);
                Assert.Equal("1", Event.PopString());
                Assert.Equal(RoomId.ToString(), Event.PopString());
                Owner.Send(347);
                Assert.Equal("-1", Guest.Expect(370).PopString());

                // The guest's 23 leaves the room loaded; the owner's unloads it and removes its
                // row. Each Clear(300) gives the request time to be handled before the checks.
                Guest.Send(23, RoomId);
                Guest.Clear(300);
                Assert.NotNull(DuckEnvironment.RoomManager.GetRoom(RoomId));
                Owner.Send(23, RoomId);
                Owner.Clear(300);
                Assert.Null(DuckEnvironment.RoomManager.GetRoom(RoomId));
                Assert.Null(Column("id", RoomId));
            }
        }

        /// <summary>
        /// Enters the room and reads its event (370): owner id, room id and owner name.
        /// </summary>
        private static void AssertEvent(TestClient Client, uint RoomId)
        {
            // Unlike Enter, 69 is not awaited; the event's 370 is read and Load does the rest.
            Client.Send(391, RoomId, "");
            Packet Event = Client.Expect(370);
            Assert.Equal(("1", RoomId.ToString(), "test1"), (Event.PopString(), Event.PopString(), Event.PopString()));
            Load(Client);
        }

        /// <summary>
        /// AssertEvent runs twice, once with the owner signed in but out of the room and once after
        /// the owner's client is disposed; both times the event must still carry test1's id, this
        /// room and test1's name.
        /// </summary>
        [Fact]
        public void EventNamesItsOwnRoomWhenTheOwnerLeavesOrSignsOut()
        {
            using (TestClient Guest = TestClient.SignIn(2))
            {
                uint RoomId;
                using (TestClient Owner = TestClient.SignIn(1))
                {
                    RoomId = CreateRoom(Owner, "Event hall");
                    Enter(Owner, RoomId);
                    Enter(Guest, RoomId);
                    // A tag count of 0 with no tags after it.
                    Owner.Send(346, 0, "Open day", "All welcome", 0);
                    Guest.Expect(370);
                    Owner.Send(53);
                    Owner.Expect(18);
                    AssertEvent(Guest, RoomId);
                }
                AssertEvent(Guest, RoomId);
            }
        }

        [Fact]
        public void MapEndingInALineBreakHasNoEmptyRow()
        {
            // Rows are split on \r, so "xxx\rx00\r" gives two rows of three cells: MaxX 3 and MaxY
            // 2. Serializing into a 31 message must then finish without throwing.
            RoomModel Model = new RoomModel("model_t", "xxx\rx00\r", 1, 1, 0, 2);
            Assert.Equal((3, 2), (Model.MaxX, Model.MaxY));
            Model.Serialize(new HabboHotel.Outside.Messages.Types.ServerMessage(31));
        }

        [Fact]
        public void FurnitureIsPlacedMovedUsedPickedUpAndDecorates()
        {
            GiveItem(7001, 1, 1);
            GiveItem(7002, 1, 2);
            GiveItem(7003, 1, 6, "101");
            GiveItem(7004, 1, 7, "110");
            GiveItem(7005, 1, 8, "1.1");
            GiveItem(7006, 1, 10, "FFFF33 buy milk");
            using (TestClient Owner = TestClient.SignIn(1))
            using (TestClient Guest = TestClient.SignIn(2))
            {
                uint RoomId = CreateRoom(Owner, "Furnished room");
                Enter(Owner, RoomId);
                Enter(Guest, RoomId);

                // The door tile refuses the item, and a refused item counts nothing.
                int Count = Convert.ToInt32(HotelFixture.Scalar("SELECT furni_count FROM users WHERE id = 1"));
                Owner.Send(90, "7001 0 3 0");
                Assert.Null(Guest.Receive(93, 300));
                Assert.Equal(Count, Convert.ToInt32(HotelFixture.Scalar("SELECT furni_count FROM users WHERE id = 1")));
                // The floor string is id, x, y and turn; 93 echoes id, base 1, x, y and turn, and
                // the item row gets this room's id.
                Owner.Send(90, "7001 2 2 0");
                Packet Placed = Guest.Expect(93);
                Assert.Equal((7001, 1, 2, 2, 0), (Placed.PopInt(), Placed.PopInt(), Placed.PopInt(), Placed.PopInt(), Placed.PopInt()));
                Assert.Equal(RoomId, Convert.ToUInt32(HotelFixture.Scalar("SELECT room_id FROM items WHERE id = 7001")));

                // The wall string is id, a :w= position, an l= offset and a side letter; with q
                // the owner gets 516 carrying 11 and nothing is placed, and with r the guest sees
                // 83 naming 7002.
                Owner.Send(90, "7002 :w=3,10 l=12,40 q");
                Assert.Equal(11, Owner.Expect(516).PopInt());
                Owner.Send(90, "7002 :w=3,10 l=12,40 r");
                Assert.Equal("7002", Guest.Expect(83).PopString());
                // A note on the wall shows only its colour to the room.
                Owner.Send(90, "7006 :w=3,12 l=10,40 r");
                // The 83 gives id, base 10 and position, then only the colour FFFF33 of the extra
                // data, without its text.
                Packet Note = Guest.Expect(83);
                Assert.Equal(("7006", 10, ":w=3,12 l=10,40 r", "FFFF33"), (Note.PopString(), Note.PopInt(), Note.PopString(), Note.PopString()));

                // 73 moves 7001 to (3,2) turned 2, and 95 echoes id, base, x, y and turn.
                Owner.Send(73, 7001, 3, 2, 2);
                Packet Moved = Guest.Expect(95);
                Assert.Equal((7001, 1, 3, 2, 2), (Moved.PopInt(), Moved.PopInt(), Moved.PopInt(), Moved.PopInt(), Moved.PopInt()));
                // The leading zero in l=012 becomes 12 in both the broadcast and the stored
                // wall_pos.
                Owner.Send(91, 7002, ":w=4,10 l=012,40 r");
                Assert.Contains(":w=4,10 l=12,40 r", Guest.Expect(85).Text);
                Assert.Equal(":w=4,10 l=12,40 r", HotelFixture.Scalar("SELECT wall_pos FROM items WHERE id = 7002"));

                // Using 7001, whose extra data is "0", brings 88 with "1".
                Owner.Send(392, 7001, 0);
                Packet Stepped = Guest.Expect(88);
                Assert.Equal(("7001", "1"), (Stepped.PopString(), Stepped.PopString()));

                // An int of 0 precedes the item id in 67; 94 names 7001 and its room_id goes back
                // to 0.
                Owner.Send(67, 0, 7001);
                Assert.Equal("7001", Guest.Expect(94).PopString());
                Assert.Equal(0u, Convert.ToUInt32(HotelFixture.Scalar("SELECT room_id FROM items WHERE id = 7001")));

                // Bases 6, 7 and 8 give wallpaper, floor and landscape, each with the item's extra
                // data as value, which is stored on the room; the applied 7003 row is deleted.
                Owner.Send(66, 7003);
                Packet Decor = Guest.Expect(46);
                Assert.Equal(("wallpaper", "101"), (Decor.PopString(), Decor.PopString()));
                Owner.Send(66, 7004);
                Decor = Guest.Expect(46);
                Assert.Equal(("floor", "110"), (Decor.PopString(), Decor.PopString()));
                Owner.Send(66, 7005);
                Decor = Guest.Expect(46);
                Assert.Equal(("landscape", "1.1"), (Decor.PopString(), Decor.PopString()));
                Assert.Equal(("101", "110", "1.1"), ((string)Column("wallpaper", RoomId), (string)Column("floor", RoomId), (string)Column("landscape", RoomId)));
                Assert.Null(HotelFixture.Scalar("SELECT id FROM items WHERE id = 7003"));
            }
        }

        [Fact]
        public void GateOpensToWalkersShutsToBlockAndWillNotShutOnAUser()
        {
            GiveItem(7011, 1, 3);
            GiveItem(7012, 1, 1);
            using (TestClient Owner = TestClient.SignIn(1))
            using (TestClient Guest = TestClient.SignIn(2))
            {
                uint RoomId = CreateRoom(Owner, "Gated room");
                Room Room = DuckEnvironment.RoomManager.GetRoom(RoomId);
                Enter(Owner, RoomId);
                int GuestId = Enter(Guest, RoomId);
                // Base 3 is placed at (2,2), and Matrix[2, 2] then reads false, so the tile is
                // shut to walking.
                Owner.Send(90, "7011 2 2 0");
                Owner.Expect(93);
                Assert.False(Room.Matrix[2, 2]);

                // The guest's 392 brings no 88; the owner's turns it to "1" and Matrix[2, 2]
                // becomes true within a second.
                Guest.Send(392, 7011, 0);
                Assert.Null(Owner.Receive(88, 500));
                Owner.Send(392, 7011, 0);
                Packet Open = Guest.Expect(88);
                Assert.Equal(("7011", "1"), (Open.PopString(), Open.PopString()));
                Assert.True(SpinWait.SpinUntil(() => Room.Matrix[2, 2], 1000));
                WalkTo(Guest, Owner, GuestId, 2, 2);

                // With the guest standing at (2,2), the owner's 392 brings no 88 and the tile
                // stays walkable.
                Owner.Send(392, 7011, 0);
                Assert.Null(Guest.Receive(88, 700));
                Assert.True(Room.Matrix[2, 2]);

                // Once the guest is on (3,3), the owner's 392 brings "0" and the tile closes.
                WalkTo(Guest, Owner, GuestId, 3, 3);
                Owner.Send(392, 7011, 0);
                Packet Shut = Guest.Expect(88);
                Assert.Equal(("7011", "0"), (Shut.PopString(), Shut.PopString()));
                Assert.True(SpinWait.SpinUntil(() => !Room.Matrix[2, 2], 1000));

                // After 7012 goes on (4,4), the guest's walk to the closed (2,2) shows no arrival
                // in 1.5 s.
                Owner.Send(90, "7012 4 4 0");
                Owner.Expect(93);
                Guest.Send(75, 2, 2);
                Assert.Null(WaitFor(Owner, 34, P => Shows(P, GuestId, 2, 2), 1500));
            }
        }

        [Fact]
        public void RollersCarryUsersAndItemsAndIceGivesItsEffect()
        {
            GiveItem(7021, 1, 4);
            GiveItem(7022, 1, 4);
            GiveItem(7023, 1, 1);
            GiveItem(7024, 1, 5);
            using (TestClient Owner = TestClient.SignIn(1))
            using (TestClient Guest = TestClient.SignIn(2))
            {
                uint RoomId = CreateRoom(Owner, "Roller rink");
                Enter(Owner, RoomId);
                int GuestId = Enter(Guest, RoomId);
                // Rollers (base 4) sit at (2,4) and (2,2) turned 2, 7024 with base 5 at (4,2), and
                // 7023 with base 1 on the roller at (2,4).
                Owner.Send(90, "7021 2 4 2");
                Owner.Send(90, "7022 2 2 2");
                Owner.Send(90, "7024 4 2 0");
                Owner.Send(90, "7023 2 4 0");

                // 7023 is carried one tile along x, from (2,4) to (3,4). Match already consumed
                // the id, so one PopInt skips the next field and x and y follow.
                Packet Rolled = WaitFor(Guest, 95, P => P.PopInt() == 7023);
                Assert.NotNull(Rolled);
                Rolled.PopInt();
                Assert.Equal((3, 4), (Rolled.PopInt(), Rolled.PopInt()));

                // Stepping onto the roller at (2,2) carries the guest to (3,2); 8 s are allowed
                // for the roll.
                Guest.Send(75, 2, 2);
                Assert.NotNull(WaitFor(Owner, 34, P => Shows(P, GuestId, 3, 2), 8000));
                Assert.Equal(3, DuckEnvironment.RoomManager.GetRoom(RoomId).RoomEngine.GetUser((uint)GuestId).X);

                // Reaching (4,2), where 7024 lies, gives 485 with 39 for the guest; moving on to
                // (5,2) gives -1.
                Guest.Send(75, 4, 2);
                Packet Effect = WaitFor(Owner, 485, P => P.PopInt() == GuestId);
                Assert.Equal(39, Effect.PopInt());
                Guest.Send(75, 5, 2);
                Effect = WaitFor(Owner, 485, P => P.PopInt() == GuestId);
                Assert.Equal(-1, Effect.PopInt());
            }
        }

        [Fact]
        public void TradeIsCancelledThenAcceptedTwiceAndItemsChangeOwner()
        {
            GiveItem(7041, 1, 1);
            GiveItem(7042, 2, 1);
            using (TestClient Owner = TestClient.SignIn(1))
            using (TestClient Guest = TestClient.SignIn(2))
            {
                uint RoomId = CreateRoom(Owner, "Market room");
                Enter(Owner, RoomId);
                int GuestId = Enter(Guest, RoomId);

                // 71 takes the guest's VirtualId; both get 104, the guest's starting 1, true and
                // 2.
                Owner.Send(71, GuestId);
                Packet Start = Guest.Expect(104);
                Assert.Equal((1, true, 2), (Start.PopInt(), Start.PopBool(), Start.PopInt()));
                Owner.Expect(104);
                // The 108 for the offer of 7041 starts 1, 1, 7041; 70 then cancels, and both get
                // 110, the guest's carrying 1.
                Owner.Send(72, 7041);
                Packet Offer = Guest.Expect(108);
                Assert.Equal((1, 1, 7041), (Offer.PopInt(), Offer.PopInt(), Offer.PopInt()));
                Owner.Send(70);
                Assert.Equal(1, Guest.Expect(110).PopInt());
                Owner.Expect(110);

                // Clear removes leftovers of the first trade so they can't satisfy the Expect
                // calls of the second.
                Owner.Clear();
                Guest.Clear();
                Owner.Send(71, GuestId);
                Guest.Expect(104);
                Owner.Send(72, 7041);
                Guest.Expect(108);
                Guest.Send(72, 7042);
                // The owner reads two 108s, one left from its own offer of 7041 and one for the
                // guest's 7042.
                Owner.Expect(108);
                Owner.Expect(108);
                // Each accept with 69 reaches the guest as 109, so the guest reads two, one for
                // the owner's accept and one for its own.
                void BothAccept()
                {
                    Owner.Send(69);
                    Guest.Expect(109);
                    Guest.Send(69);
                    Guest.Expect(109);
                }
                BothAccept();
                Guest.Expect(111);
                // An offer changed after the check has to be checked again.
                Guest.Send(72, 7042);
                // Two offers of 7042 bring two 108s to the owner; the next round of accepts brings
                // no 112 within 300 ms, and only a further round sends 111 and then 112 to both.
                Guest.Send(72, 7042);
                Owner.Expect(108);
                Owner.Expect(108);
                BothAccept();
                Assert.Null(Guest.Receive(112, 300));
                BothAccept();
                Owner.Expect(111);
                Guest.Expect(111);
                Owner.Expect(112);
                Guest.Expect(112);
                // A status without trd follows, the two items swap owners in the database, the
                // guest's new-item notice lists 1, 1, 1, 7041, and a fresh 71 opens a new trade.
                Assert.NotNull(WaitFor(Owner, 34, P => !P.Text.Contains("trd"), 1000));
                Assert.Equal((2u, 1u), (Convert.ToUInt32(HotelFixture.Scalar("SELECT user_id FROM items WHERE id = 7041")),
                    Convert.ToUInt32(HotelFixture.Scalar("SELECT user_id FROM items WHERE id = 7042"))));
                Assert.Equal(new[] { 1, 1, 1, 7041 }, Guest.ReceiveNewItem());
                Owner.Send(71, GuestId);
                Guest.Expect(104);
            }
        }
    }
}
