-- Seed data for a fresh hotel: one room model, navigator categories, base items with catalogue pages, achievements, quests and test users.

-- 7x7 model, walls 'x' around a 5x5 floor at height 0; the door is at (0,3), facing east.
INSERT INTO room_models (id, map, door_x, door_y, door_z, door_rot) VALUES
('model_a', 'xxxxxxx\rx00000x\rx00000x\r000000x\rx00000x\rx00000x\rxxxxxxx', 0, 3, 0, 2);

INSERT INTO private_categorys (id, min_rank, name) VALUES
(0, 1, 'No category'),
(1, 1, 'Chat rooms'),
(2, 3, 'Staff rooms');

INSERT INTO public_categorys (id, name, image, enabled) VALUES
(1, 'Public spaces', 'public', 1);

-- Room 1 backs the public room; room 2 belongs to test1.
INSERT INTO private_rooms (id, name, description, owner, room_model, category) VALUES
(1, 'Lobby', 'The public lobby', '', 'model_a', 0),
(2, 'Test room', 'Room of test1', 'test1', 'model_a', 1);

INSERT INTO public_rooms (id, private_room_id, image, image_type, public_category) VALUES
(1, 1, 'lobby', 0, 1);

INSERT INTO furniture (id, item_name, type, width, length, stack_height, can_stack, can_sit, is_walkable, sprite_id, interaction_type, interaction_modes_count) VALUES
(1, 'plain_table', 's', 1, 1, 1.0, 1, 0, 0, 1, 'default', 2),
(2, 'plain_poster', 'i', 1, 1, 0.0, 0, 0, 0, 2, 'default', 1),
(3, 'plain_gate', 's', 1, 1, 1.0, 0, 0, 0, 3, 'gate', 2),
(4, 'plain_roller', 's', 1, 1, 0.5, 1, 0, 1, 4, 'roller', 1),
(5, 'es_skating_ice', 's', 1, 1, 0.0, 1, 0, 1, 5, 'default', 1),
(6, 'wallpaper_single_101', 'i', 1, 1, 0.0, 0, 0, 0, 6, 'default', 1),
(7, 'floor_a2', 'i', 1, 1, 0.0, 0, 0, 0, 7, 'default', 1),
(8, 'landscape_plain', 'i', 1, 1, 0.0, 0, 0, 0, 8, 'default', 1),
(9, 'effect_4', 'e', 1, 1, 0.0, 0, 0, 0, 4, 'default', 1),
(10, 'post_it', 'i', 1, 1, 0.0, 0, 0, 0, 10, 'postit', 1);

INSERT INTO catalog_pages (id, parent_id, caption, visible, enabled, min_rank, page_layout, page_headline, page_text1, order_num) VALUES
(1, -1, 'Furni', 1, 1, 1, 'default_3x3', 'furni', 'Plain furniture', 1),
(2, -1, 'Staff', 1, 1, 3, 'default_3x3', 'staff', 'Staff only', 2);

-- Effect offers hand out the effect whose id is the base item's sprite_id (here 4).
INSERT INTO catalog_items (id, page_id, item_ids, catalog_name, cost_credits, cost_pixels, amount) VALUES
(1, 1, 1, 'plain_table', 3, 0, 1),
(2, 1, 2, 'plain_poster', 2, 0, 1),
(3, 1, 3, 'plain_gate', 5, 0, 1),
(4, 1, 4, 'plain_roller', 5, 0, 1),
(5, 1, 5, 'es_skating_ice', 5, 0, 1),
(6, 1, 6, 'wallpaper_single_101', 2, 0, 1),
(7, 1, 7, 'floor_a2', 2, 0, 1),
(8, 1, 8, 'landscape_plain', 2, 0, 1),
(9, 1, 9, 'effect_4', 0, 10, 1),
(10, 2, 1, 'plain_table', 1, 0, 1);

-- type: 0 social, 1 identity, 2 games, 3 room builder, 4 explore.
INSERT INTO achievements (id, type, levels, badgecode, multiplay, pixelreward, doubler, order_num) VALUES
(3, 1, 3, 'ACH_Login', 1, 10, 1, 1),
(6, 1, 3, 'ACH_TimeOnline', 1, 10, 1, 2),
(104, 4, 3, 'ACH_RoomEntry', 1, 10, 1, 3),
(105, 2, 3, 'ACH_IceTime', 1, 10, 1, 4),
(108, 0, 3, 'ACH_RespectGiven', 1, 10, 1, 5),
(109, 0, 3, 'ACH_RespectEarned', 1, 10, 1, 6),
(122, 2, 3, 'ACH_IcePerks', 1, 10, 1, 7),
(125, 3, 3, 'ACH_FurniPlaced', 1, 10, 1, 8),
(126, 3, 3, 'ACH_FurniUnique', 1, 10, 1, 9);

INSERT INTO achievements_data (achievement_id, level, need) VALUES
(3, 1, 1), (3, 2, 2), (3, 3, 3),
(6, 1, 1), (6, 2, 5), (6, 3, 10),
(104, 1, 1), (104, 2, 5), (104, 3, 10),
(105, 1, 1), (105, 2, 5), (105, 3, 10),
(108, 1, 1), (108, 2, 5), (108, 3, 10),
(109, 1, 1), (109, 2, 5), (109, 3, 10),
(122, 1, 1), (122, 2, 5), (122, 3, 10),
(125, 1, 1), (125, 2, 5), (125, 3, 10),
(126, 1, 1), (126, 2, 5), (126, 3, 10);

INSERT INTO quest_categorys (id, type, order_num) VALUES
(1, 'room_builder', 1),
(2, 'social', 2);

-- Quest ids are the ones the code advances; reward 0 is pixels.
INSERT INTO quests (id, category, action, amount, reward, reward_count, level_num) VALUES
(2, 1, 'MOVE_ITEM', 1, 0, 10, 1),
(3, 1, 'ROTATE_ITEM', 1, 0, 10, 2),
(4, 1, 'PLACE_ITEM', 1, 0, 10, 3),
(5, 1, 'PICKUP_ITEM', 1, 0, 10, 4),
(6, 1, 'SWITCH_ITEM_STATE', 1, 0, 10, 5),
(7, 1, 'STACK_ITEM', 1, 0, 10, 6),
(8, 1, 'PLACE_FLOOR', 1, 0, 10, 7),
(9, 1, 'PLACE_WALLPAPER', 1, 0, 10, 8),
(10, 2, 'ENTER_OTHERS_ROOM', 1, 0, 10, 1),
(11, 2, 'CHAT_WITH_SOMEONE', 1, 0, 10, 2),
(12, 2, 'REQUEST_FRIEND', 1, 0, 10, 3),
(13, 2, 'GIVE_RESPECT', 1, 0, 10, 4),
(14, 2, 'DANCE', 1, 0, 10, 5),
(15, 2, 'WAVE', 1, 0, 10, 6);

INSERT INTO users (id, username, email, `rank`, motto, look, gender, credits, pixels, sso_ticket) VALUES
(1, 'test1', 'test1@localhost', 1, 'motto one', 'hd-180-1.ch-210-66.lg-270-82', 'M', 100, 100, 'ticket1'),
(2, 'test2', 'test2@localhost', 1, 'motto two', 'hd-600-1.ch-630-62.lg-695-62', 'F', 100, 100, 'ticket2'),
(3, 'test3', 'test3@localhost', 1, 'motto three', 'hd-180-1.ch-210-66.lg-270-82', 'M', 100, 100, 'ticket3'),
(4, 'staff', 'staff@localhost', 3, 'staff motto', 'hd-180-1.ch-210-66.lg-270-82', 'M', 100, 100, 'ticketstaff');
