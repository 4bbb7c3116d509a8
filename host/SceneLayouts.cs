/*
 * Says what each scene type adds once SceneBuilder has created its exported nodes: collision
 * shapes, positions, button texts, labels and moves into containers. Register stores one callback
 * per type with Configure. For each new node, SceneBuilder runs its exports first, then the
 * callbacks of the node's type and its base types, base first. So the Furniture callback runs
 * before the Shelf one, and a child's callback runs before its owner's. Register also records
 * export overrides that leave some fields unset or take them from a registered scene. Private
 * exports are reached by name through Field and SetField, which throw MissingMemberException if a
 * name is absent.
 */
using System.Collections.Generic;
using System.Linq;
using Godot;
using static ProjectPinocchio.Host.SceneBuilder;

namespace ProjectPinocchio.Host;

/// <summary>What each scene adds to its exported nodes: shapes, positions, values, texts, shared nodes.</summary>
public static class SceneLayouts
{
    /// <summary>
    /// The shape is centred at (x, y) in the parent's space. It is returned for callers that also
    /// keep it in a list.
    /// </summary>
    public static CollisionShape2D RectShape(Node parent, float w, float h, float x = 0, float y = 0, string name = "CollisionShape2D")
    {
        var shape = new CollisionShape2D { Name = name, Shape = new RectangleShape2D { Size = new Vector2(w, h) }, Position = new Vector2(x, y) };
        parent.AddChild(shape);
        return shape;
    }

    public static CollisionShape2D CircleShape(Node parent, float radius, float x = 0, float y = 0)
    {
        var shape = new CollisionShape2D { Name = "CollisionShape2D", Shape = new CircleShape2D { Radius = radius }, Position = new Vector2(x, y) };
        parent.AddChild(shape);
        return shape;
    }

    /// <summary>The corners of a w×h rectangle centred on (x, y).</summary>
    public static Vector2[] Rect(float w, float h, float x = 0, float y = 0) =>
        new[] { new Vector2(x - w / 2, y - h / 2), new Vector2(x + w / 2, y - h / 2), new Vector2(x + w / 2, y + h / 2), new Vector2(x - w / 2, y + h / 2) };

    /// <summary>
    /// Uses the corners from Rect. For example, RectPoly(parent, 24, 24) spans -12..12 on both
    /// axes.
    /// </summary>
    public static CollisionPolygon2D RectPoly(Node parent, float w, float h, float x = 0, float y = 0)
    {
        var polygon = new CollisionPolygon2D { Name = "CollisionPolygon2D", Polygon = Rect(w, h, x, y) };
        parent.AddChild(polygon);
        return polygon;
    }

    public static Label AddLabel(Node parent, string text, string name = null)
    {
        // The name is "Label" unless one is given.
        var label = new Label { Text = text, Name = name ?? "Label" };
        parent.AddChild(label);
        return label;
    }

    /// <summary>
    /// Sets "text" through the generic Set by name, so any BaseButton field works without a cast to
    /// Button or LinkButton.
    /// </summary>
    public static void Text(GodotObject owner, string field, string text) => Field<BaseButton>(owner, field).Set("text", text);

    /// <summary>
    /// The first matching case wins. Shelves, storage and rugs are 32x16; small decorations are
    /// 8x8; seats, plants, ducks and direction signs are 12x12; all other furniture is 16x16.
    /// </summary>
    private static Vector2 FurnitureSize(Furniture furniture) => furniture switch
    {
        Shelf or Storage or Rug => new Vector2(32, 16),
        SmallDeco => new Vector2(8, 8),
        Seat or Plant or Duck or DirectionSign => new Vector2(12, 12),
        _ => new Vector2(16, 16)
    };

    public static void Register()
    {
        // Each cover-part texture of the book loader gets a 256x64 texture.
        Configure<Global>((global, _) =>
        {
            var loader = global.BookLoader;
            foreach (var part in new[] { "_allBackgroundTexture", "_allAccentOneTexture", "_allAccentTwoTexture", "_allAccentThreeTexture", "_allAccentFourTexture" })
                SetField(loader, part, new Texture2D(256, 64));
        });

        Configure<SoundPlayer>((sound, _) =>
        {
            // The sound player keeps running while the tree is paused; players whose names start
            // with _song get a Length of 120.
            sound.ProcessMode = Node.ProcessModeEnum.Always;
            foreach (var player in sound.GetChildren().OfType<AudioStreamPlayer>())
                if (player.Name.ToString().StartsWith("_song")) player.Length = 120;
        });

        Configure<MainMenu>((menu, _) =>
        {
            // The menu buttons are moved into the button container, the delete confirmation moves
            // up to the menu itself, and the scene transition goes on its own CanvasLayer named
            // "Transition".
            var container = Field<Control>(menu, "_buttonContainer");
            foreach (var button in new[] { "_startNewGameButton", "_continueGameButton", "_playButton", "_settingsButton", "_creditsButton", "_quitButton" })
                Move(Field<Button>(menu, button), container);
            Field<LinkButton>(menu, "_steamLink").Text = "Steam store page";
            AddLabel(Field<Control>(menu, "_demoContainer"), "Demo version");
            Move(Field<Verification>(Field<GameSaveSelection>(menu, "_gameSaveSelection"), "_verification"), menu);
            var overlay = new CanvasLayer { Name = "Transition" };
            menu.AddChild(overlay);
            Move(Field<SceneTransition>(menu, "_sceneTransition"), overlay);
        });
        Configure<GameSaveSelection>((selection, _) =>
        {
            // Sets the save selection's own new-game button to "New Game".
            Text(selection, "_startNewGameButton", "New Game");
        });
        Configure<Verification>((verification, _) => AddLabel(verification, "Delete this save?"));
        Configure<SettingsMenu>((settings, _) =>
        {
            // Adds two keyboard layout items, ids 0 and 1. Both volume sliders run 0..1 in steps
            // of 0.01, so a command like "slide _musicSlider 0.8" sets a value the slider can
            // hold.
            var layouts = Field<OptionButton>(settings, "_keyboardLayoutButton");
            layouts.AddItem("Qwerty", 0);
            layouts.AddItem("Azerty", 1);
            Field<HSlider>(settings, "_musicSlider").MaxValue = 1;
            Field<HSlider>(settings, "_soundSlider").MaxValue = 1;
            Field<HSlider>(settings, "_musicSlider").Step = 0.01;
            Field<HSlider>(settings, "_soundSlider").Step = 0.01;
            Text(settings, "_fullScreenModeButton", "Full Screen");
            Text(settings, "_saveButton", "Save Settings");
        });
        Configure<CreditsMenu>((credits, _) => AddLabel(credits, "Project Pinocchio: made with Godot"));
        Configure<ControlsMenu>((controls, _) => AddLabel(controls, "Move: WASD, interact: E, hold: Space"));
        Configure<InGameMenu>((menu, _) =>
        {
            // The in-game menu's buttons are moved into its menu container, and the save button
            // reads "Save Game".
            var container = Field<PanelContainer>(menu, "_menuContainer");
            foreach (var button in new[] { "_saveButton", "_continueButton", "_settingsButton", "_controlsButton", "_quitButton" })
                Move(Field<Button>(menu, button), container);
            Text(menu, "_saveButton", "Save Game");
            Field<LinkButton>(menu, "_steamLink").Text = "Steam store page";
            AddLabel(Field<Control>(menu, "_demoContainer"), "Demo version");
        });
        // Fully transparent modulate on the transition's panel.
        Configure<SceneTransition>((transition, _) => Field<Control>(transition, "_panel").Modulate = new Color("00000000"));

        // Registered on the base type, so it runs for each character subtype before that subtype's
        // own callback. It names the composition node if there is one and adds an 8x8 body shape.
        Configure<BCharacterBody2D>((character, builder) =>
        {
            var composition = character.CharacterComposition;
            if (composition != null) composition.Name = "CharacterComposition";
            RectShape(character, 8, 8);
        });

        Configure<Player>((player, builder) =>
        {
            // The player keeps processing while the tree is paused. Its interaction shape becomes
            // a radius-20 circle inside the interaction area.
            player.ProcessMode = Node.ProcessModeEnum.Always;
            var interactArea = Field<Area2D>(player, "_interactArea");
            var shape = Field<CollisionShape2D>(player, "_interactCollisionShape");
            shape.Shape = new CircleShape2D { Radius = 20 };
            Move(shape, interactArea, "CollisionShape2D");
            RectShape(Field<Area2D>(player, "_mouseInteractArea"), 4, 4);
            // The player's two areas are made not monitorable, so other areas don't detect them,
            // though they can still detect.
            Field<Area2D>(player, "_mouseInteractArea").Monitorable = false;
            interactArea.Monitorable = false;
            // Marks the player's book stack as the player's and disables that stack's
            // CollisionShape2D.
            SetField(player.BookStack, "_isPlayerStack", true);
            player.BookStack.GetNode<CollisionShape2D>("CollisionShape2D").Disabled = true;
            // Adds a CustomerChat under the player with a 100-radius chat area, and sets the
            // default animation of both indicator sprites to loop.
            var chat = builder.Add<CustomerChat>(player);
            CircleShape(Field<Area2D>(chat, "_area"), 100);
            Field<Area2D>(chat, "_area").Monitorable = false;
            foreach (var field in new[] { "_ripple", "_exclamationMark" })
                Field<AnimatedSprite2D>(chat, field).LoopingAnimations.Add("default");
        });

        Configure<CharacterCreator>((creator, _) =>
        {
            // Each selector gets its part type as an int, with buttons such as "Body >" and "Body
            // <" taken from the enum name. The PartSelector callback has already run for each
            // selector at this point, because the selectors are exports built before this
            // callback.
            var selectors = new[] { ("_accessorySelector", PartType.Accessory), ("_bodySelector", PartType.Body), ("_eyesSelector", PartType.Eyes), ("_hairStyleSelector", PartType.HairStyle), ("_outfitSelector", PartType.Outfit) };
            foreach (var (field, type) in selectors)
            {
                var selector = Field<PartSelector>(creator, field);
                selector.Set("_partType", (int)type);
                Text(selector, "_increaseButton", $"{type} >");
                Text(selector, "_decreaseButton", $"{type} <");
            }
            Text(creator, "_randomizeButton", "Randomise");
        });
        Configure<PartSelector>((selector, _) =>
        {
            // Four full-size parts and four 32x32 portraits per selector.
            for (var i = 0; i < 4; i++)
            {
                Field<Godot.Collections.Array<Texture2D>>(selector, "_parts").Add(new Texture2D(896, 640));
                Field<Godot.Collections.Array<Texture2D>>(selector, "_portraitParts").Add(new Texture2D(32, 32));
            }
        });
        Configure<NameCreator>((names, _) =>
        {
            Text(names, "_acceptButton", "Accept Name");
            Text(names, "_removeButton", "Remove Letter");
            AddLabel(names, "Your name:");
        });
        Configure<Keybindings>((keys, _) =>
        {
            // Each hint control gets a label built from its name. For example, a child named
            // "_moveHint" becomes "Hint: Move Hint".
            foreach (var hint in keys.GetChildren().OfType<Control>())
                AddLabel(hint, "Hint: " + Humanize(hint.Name));
        });
        Configure<GenreOverview>((overview, _) =>
        {
            var container = Field<Control>(overview, "_genreContainer");
            var genres = new[] { ("_sciFi", Book.Genre.SciFi), ("_fantasy", Book.Genre.Fantasy), ("_romance", Book.Genre.Romance), ("_thriller", Book.Genre.Thriller), ("_nonFiction", Book.Genre.NonFiction) };
            foreach (var (field, genre) in genres)
            {
                // The five genre items move into the container; each gets its genre as an int and
                // an "Activate <genre>" button named after the enum value.
                var item = Move(Field<GenreItem>(overview, field), container);
                item.Set("_genre", (int)genre);
                Text(item, "_activate", $"Activate {genre}");
            }
            AddLabel(Field<Control>(overview, "_demoNote"), "Demo: two genres");
        });
        Configure<ProximitySensor>((sensor, _) =>
        {
            // The sensor's label and light move onto its CanvasLayer.
            var layer = Field<CanvasLayer>(sensor, "_layer");
            Move(Field<Label>(sensor, "_label"), layer);
            Move(Field<TextureRect>(sensor, "_light"), layer);
        });

        Configure<Stefan>((stefan, _) =>
        {
            var path = Field<Path2D>(stefan, "_appearPath");
            // The path follower goes under the appear path. The click collision moves into the
            // click area and becomes a 16x24 rectangle. Stefan starts hidden.
            Move(Field<PathFollow2D>(stefan, "_pathFollow"), path, "PathFollow2D");
            Move(Field<CollisionShape2D>(stefan, "_clickAreaCollision"), Field<Area2D>(stefan, "_clickArea"));
            Field<CollisionShape2D>(stefan, "_clickAreaCollision").Shape = new RectangleShape2D { Size = new Vector2(16, 24) };
            Field<AnimatedSprite2D>(stefan, "_bubble").LoopingAnimations.Add("need_attention");
            Field<CpuParticles2D>(stefan, "_clouds").OneShot = true;
            stefan.Visible = false;
        });
        Configure<RandomNpc>((npc, _) =>
        {
            // An empty label named "NameLabel" is added, and the click collision gets the same
            // 16x24 setup as Stefan's.
            AddLabel(npc, "", "NameLabel");
            Move(Field<CollisionShape2D>(npc, "_clickAreaCollision"), Field<Area2D>(npc, "_clickArea"));
            Field<CollisionShape2D>(npc, "_clickAreaCollision").Shape = new RectangleShape2D { Size = new Vector2(16, 24) };
            // A radius-60 circle in the direction-sign area, not monitorable.
            CircleShape(Field<Area2D>(npc, "_directionSignVicinity"), 60);
            Field<Area2D>(npc, "_directionSignVicinity").Monitorable = false;
            Field<AnimatedSprite2D>(npc, "_bubble").LoopingAnimations.Add("need_help");
        });
        Configure<ScriptedNpc>((npc, _) =>
        {
            // Gets the same empty NameLabel and 16x24 click shape, plus an empty "Sprites" node.
            AddLabel(npc, "", "NameLabel");
            npc.AddChild(new Node2D { Name = "Sprites" });
            Move(Field<CollisionShape2D>(npc, "_clickAreaCollision"), Field<Area2D>(npc, "_clickArea"));
            Field<CollisionShape2D>(npc, "_clickAreaCollision").Shape = new RectangleShape2D { Size = new Vector2(16, 24) };
        });

        Configure<BookStack>((stack, builder) =>
        {
            var sprites = Field<Godot.Collections.Array<Sprite2D>>(stack, "_bookSprites");
            var shapes = Field<Godot.Collections.Array<CollisionShape2D>>(stack, "_clickAreaShapes");
            // Four book sprites stacked 3 pixels apart upwards (y 0, -3, -6, -9). Each has a 10x6
            // click shape at the same height, and both lists keep the same order.
            for (var i = 0; i < 4; i++)
            {
                var sprite = new Sprite2D { Name = $"Book{i + 1}", Position = new Vector2(0, -3 * i) };
                stack.AddChild(sprite);
                sprites.Add(sprite);
                shapes.Add(RectShape(stack.ClickArea, 10, 6, 0, -3 * i, $"BookShape{i + 1}"));
            }
            // This body shape keeps the default name CollisionShape2D, which is the name the
            // Player callback looks up to disable it.
            RectShape(stack, 10, 10);
        });

        Configure<Furniture>((furniture, _) =>
        {
            // Runs for every furniture subtype before its own callback. The build area, its hidden
            // overlay, the click area and the body all use the type's size. The click area is 8
            // taller.
            var size = FurnitureSize(furniture);
            RectPoly(furniture.BuildArea, size.X, size.Y);
            furniture.BuildAreaOverlay.Visible = false;
            furniture.BuildAreaOverlay.Polygon = Rect(size.X, size.Y);
            RectShape(furniture.ClickArea, size.X, size.Y + 8);
            // Seats get a collision polygon; all other furniture gets a rectangle shape.
            if (furniture is Seat) RectPoly(furniture, size.X, size.Y);
            else RectShape(furniture, size.X, size.Y);
            // Only tables and shelves keep a small-decoration area. For the rest it is queued for
            // deletion and the field is set to null, so the field doesn't keep pointing at a freed
            // node.
            if (furniture is Table or Shelf)
                RectShape(furniture.SmallDecoArea, size.X, size.Y);
            else
            {
                furniture.SmallDecoArea.QueueFree();
                furniture.SmallDecoArea = null;
            }
        });
        Configure<Shelf>((shelf, _) =>
        {
            // Six slots with sprites at x -10, -6, ..., 10 and y -8, and two customer positions at
            // (-8, 20) and (8, 20).
            shelf.Set("Slots", 6);
            var sprites = Field<Godot.Collections.Array<Sprite2D>>(shelf, "_worldBookSlotsTextures");
            for (var i = 0; i < 6; i++)
            {
                var sprite = new Sprite2D { Name = $"Slot{i + 1}", Position = new Vector2(-10 + 4 * i, -8) };
                shelf.AddChild(sprite);
                sprites.Add(sprite);
            }
            for (var i = 0; i < 2; i++)
            {
                var position = new Node2D { Name = $"CustomerPosition{i + 1}", Position = new Vector2(-8 + 16 * i, 20) };
                shelf.AddChild(position);
                shelf.CustomerPositions.Add(position);
            }
        });
        // Storage holds 12 slots.
        Configure<Storage>((storage, _) => storage.Set("Slots", 12));
        Configure<Seat>((seat, _) =>
        {
            // A 12x12 sitting area; the sitting position is 2 above the seat's origin.
            RectShape(Field<Area2D>(seat, "_sittingArea"), 12, 12);
            seat.SittingPosition.Position = new Vector2(0, -2);
        });
        Configure<CashRegister>((register, _) =>
        {
            // The serve spot is 20 below the register and the wait spot 36 below. The player serve
            // area is a 24x16 rectangle centred 20 above.
            Field<Node2D>(register, "_servePosition").Position = new Vector2(0, 20);
            Field<Node2D>(register, "_waitPosition").Position = new Vector2(0, 36);
            RectShape(Field<Area2D>(register, "_playerServeArea"), 24, 16, 0, -20);
            AddLabel(Field<Control>(register, "_shopOpeningScreen"), "Hold to open the shop");
        });
        Configure<ManagementMenu>((menu, _) =>
        {
            // The menu's own place-order button is queued for deletion, and the field is pointed
            // at the order menu's button, so a single such button is left.
            var orderMenu = Field<OrderBookMenu>(menu, "_orderBookMenu");
            Field<Button>(menu, "_placeOrderButton").QueueFree();
            menu.Set("_placeOrderButton", Field<Button>(orderMenu, "_placeOrderButton"));
            // Sets the display text of each genre filter button in the order menu.
            Text(orderMenu, "_allFilters", "All");
            Text(orderMenu, "_nonFicFilter", "Non Fiction");
            Text(orderMenu, "_sciFiFilter", "Sci Fi");
            Text(orderMenu, "_romanceFilter", "Romance");
            Text(orderMenu, "_thrillerFilter", "Thriller");
            Text(orderMenu, "_fantasyFilter", "Fantasy");
        });
        Configure<SelfCheckout>((checkout, _) => Field<Node2D>(checkout, "_servePosition").Position = new Vector2(0, 20));
        Configure<VoombaStation>((station, _) => Field<Node2D>(station, "_voombaWait").Position = new Vector2(0, 16));
        Configure<WallSegment>((wall, _) =>
        {
            // The decoration area joins the Wall group as a 24x24 polygon. The four 4x4 check
            // areas sit 16 pixels off each side.
            var deco = Field<Area2D>(wall, "_wallDecoArea");
            deco.AddToGroup("Wall");
            RectPoly(deco, 24, 24);
            var checks = new[] { ("_rightCheckArea", 16, 0), ("_leftCheckArea", -16, 0), ("_upCheckArea", 0, -16), ("_downCheckArea", 0, 16) };
            foreach (var (field, x, y) in checks) RectShape(Field<Area2D>(wall, field), 4, 4, x, y);
        });
        Configure<WorkstationMenu>((menu, _) =>
        {
            // Sets the button texts, then moves the title, cover, chapters and the four buttons
            // into the book panel.
            Text(menu, "_titleButton", "Title");
            Text(menu, "_addChapterButton", "Add Chapter");
            Text(menu, "_coverButton", "Cover");
            Text(menu, "_publishButton", "Publish");
            var panel = Field<Control>(menu, "_bookPanel");
            foreach (var field in new[] { "_titleLabel", "_coverTextureRect", "_chaptersContainer", "_titleButton", "_addChapterButton", "_coverButton", "_publishButton" })
                Move(Field<Control>(menu, field), panel);
        });
        Configure<TitleSelector>((selector, builder) =>
        {
            // Sets the texts of the save and clear buttons.
            Text(selector, "_saveCloseButton", "Save Title");
            Text(selector, "_clearButton", "Clear Word");
            foreach (var word in new[] { "The", "A", "Of", "And" })
            {
                // builder.Add first sets a button's text from its name ("WordThe" becomes "Word
                // The"), so the text is set to the bare word afterwards. Each button is also added
                // to _commonWordButtons.
                var button = builder.Add<Button>(selector, $"Word{word}");
                button.Text = word;
                Field<Godot.Collections.Array<Button>>(selector, "_commonWordButtons").Add(button);
            }
        });
        Configure<CoverSelector>((selector, builder) =>
        {
            Text(selector, "_saveCloseButton", "Save Cover");
            foreach (var part in new[] { CoverPartChanger.CoverPart.Background, CoverPartChanger.CoverPart.Accent1, CoverPartChanger.CoverPart.Accent2, CoverPartChanger.CoverPart.Accent3, CoverPartChanger.CoverPart.Accent4 })
            {
                // Five changers named after their cover part, each with its part as an int and
                // buttons such as "Background <". Each is added to the selector's list.
                var changer = builder.Add<CoverPartChanger>(selector, part.ToString());
                changer.Set("_coverPart", (int)part);
                Text(changer, "_left", $"{part} <");
                Text(changer, "_right", $"{part} >");
                Field<Godot.Collections.Array<CoverPartChanger>>(selector, "_coverPartChangers").Add(changer);
            }
        });
        Configure<PublishModal>((modal, _) =>
        {
            // Each item's id is the genre's int value, so the selected id maps back to its genre.
            var genres = Field<OptionButton>(modal, "_genreButton");
            foreach (var genre in new[] { Book.Genre.Fantasy, Book.Genre.SciFi, Book.Genre.NonFiction, Book.Genre.Romance, Book.Genre.Thriller })
                genres.AddItem(genre.ToString(), (int)genre);
            Text(modal, "_publishButton", "Publish Book");
            Text(modal, "_closeButton", "Close Publishing");
            Field<Label>(modal, "_congratsLabel").Text = "Congratulations, your book is published!";
        });
        Configure<NewBookReleasesMenu>((menu, _) =>
        {
            // The two book options get distinct select texts, so each can be clicked by its text.
            Text(Field<NewBookOption>(menu, "_optionOne"), "_selectButton", "Select First Book");
            Text(Field<NewBookOption>(menu, "_optionTwo"), "_selectButton", "Select Second Book");
        });
        // Sets the dialog's continue button text.
        Configure<DialogManager>((dialog, _) => Text(dialog, "_continueButton", "Continue"));
        Configure<CustomerChatGame>((game, _) =>
        {
            // Each bar listens to its own input action and gets a slider range of 0..200.
            var bars = new[] { "_oneBar", "_twoBar", "_threeBar", "_fourBar" };
            var keys = new[] { "customer_chat_npc_one", "customer_chat_npc_two", "customer_chat_npc_three", "customer_chat_npc_four" };
            for (var i = 0; i < 4; i++)
            {
                var bar = Field<CustomerChatBar>(game, bars[i]);
                bar.Set("_keyToListen", keys[i]);
                Field<VSlider>(bar, "_slider").MaxValue = 200;
            }
        });
        Configure<InspirationLetter>((letter, _) =>
        {
            // A 128x32 letters texture and a 12x12 shape.
            SetField(letter, "_allLettersTexture", new Texture2D(128, 32));
            RectShape(letter, 12, 12);
        });
        Configure<Rubbish>((rubbish, _) =>
        {
            // A 10x10 shape, and a label on the cleaning screen.
            RectShape(rubbish, 10, 10);
            AddLabel(Field<Control>(rubbish, "_cleaningScreen"), "Cleaning...");
        });
        // The Voomba's off-screen waiting position is set to (1300, 20).
        Configure<Voomba>((voomba, _) => voomba.Set("_offScreenWaitingPosition", new Vector2(1300, 20)));
        // The dust particles emit once.
        Configure<DustParticles>((dust, _) => dust.OneShot = true);

        // Shop and MainLevel use the layout classes rather than inline callbacks.
        Configure<Shop>(ShopLayout.Build);
        Configure<MainLevel>(LevelLayout.Build);

        // A null override makes the builder skip these exports, so LevelLayout sets them: each
        // door's destination and the postman's level.
        Export<DoorTeleporter>("_destination", null);
        Export<Postman>("_mainLevel", null);
        // The _navRegion export is built as a NavigationRegion, not as the field's declared type.
        Export<MainLevel, NavigationRegion>("_navRegion");
        Export<MainLevel, ParkArea>("ParkArea");
        // Stefan and the player's BookStack are instances of their registered scenes rather than
        // bare nodes.
        ExportScene<MainLevel>("Stefan", Scenes.Stefan);
        ExportScene<Player>("BookStack", Scenes.BookStack);
    }
}
