/*
 * A build menu that lists what can be bought, closes itself, and then emits the chosen item or a
 * move or demolition mode. Base items show when their genre is None or when the genre's percentage
 * reaches the item's threshold. Upgrade items show once their display name is in _unlockedItems,
 * which the event bus unlock signals add to. After each sale, items whose threshold has just been
 * reached are recorded and announced through the unlocking menu, as upgrades are. The name list is
 * saved under "FurniturePlacerMenu" and read back in _Ready.
 */
using System.Linq;
using Godot;
using Godot.Collections;

public partial class FurniturePlacerMenu : BControl, IUiContext, ISaveAble
{
    [Signal] public delegate void ItemSelectedEventHandler(ItemResource item);
    [Signal] public delegate void DemolitionStartedEventHandler();
    [Signal] public delegate void MoveStartedEventHandler();

    [Export] private Array<ItemResource> _items;
    [Export] private ItemResource _workstationItem;
    [Export] private ItemResource _selfCheckoutItem;
    [Export] private ItemResource _voombaStationItem;
    [Export] private ItemResource _directionSignItem;
    [Export] private ItemResource _storageItem;
    [Export] private PackedScene _furnitureMenuItemScene;
    [Export] private Control _itemsContainer;
    [Export] private Button _moveButton;
    [Export] private Button _demolishButton;
    [Export] private Button _closeButton;
    [Export] private UnlockingFurnitureMenu _unlockingFurnitureMenu;

    // Display names of the upgrade items unlocked and of the genre items already shown as unlocked.
    private Array<string> _unlockedItems = new();

    public override void _Ready()
    {
        AddToGroup("Persist");
        Visible = false;
        _moveButton.ButtonDown += () => StartMode(SignalName.MoveStarted);
        _demolishButton.ButtonDown += () => StartMode(SignalName.DemolitionStarted);
        _closeButton.ButtonDown += CloseContext;

        Global.EventBus.UnlockWorkstation += () => UnlockUpgrade(_workstationItem);
        Global.EventBus.UnlockSelfCheckout += () => UnlockUpgrade(_selfCheckoutItem);
        Global.EventBus.UnlockVoomba += () => UnlockUpgrade(_voombaStationItem);
        Global.EventBus.UnlockDirectionSign += () => UnlockUpgrade(_directionSignItem);
        Global.EventBus.UnlockStorage += () => UnlockUpgrade(_storageItem);
        Global.EventBus.BookSold += HandleBookSold;

        LoadSaveData();
    }

    public override void _Input(InputEvent @event)
    {
        // The build key toggles the menu. It opens it only when no UI is open, closes it only when
        // this menu is the open one, and does nothing in any other state.
        if (!@event.IsActionPressed("open_build_menu"))
        {
            return;
        }

        if (UiStateManager.CurrentState == UiStateManager.State.None)
        {
            Open();
        }
        else if (UiStateManager.CurrentState == UiStateManager.State.FurniturePlacerMenu)
        {
            CloseContext();
        }
    }

    private void Open()
    {
        Visible = true;
        UiStateManager.OpenMenu(this, UiStateManager.State.FurniturePlacerMenu);

        // Entries are rebuilt on every open, so items unlocked since the last open appear.
        foreach (var child in _itemsContainer.GetChildren())
        {
            child.QueueFree();
        }

        foreach (var item in GetAvailableItems())
        {
            var menuItem = _furnitureMenuItemScene.Instantiate<FurnitureMenuItem>();
            menuItem.Instantiate(item);
            _itemsContainer.AddChild(menuItem);
            // The foreach variable is fresh for each iteration, so each entry selects its own
            // item.
            menuItem.ButtonDown += () => HandleItemChosen(item);
        }

        _closeButton.GrabFocus();
    }

    private Array<ItemResource> GetAvailableItems()
    {
        var percentages = Global.Player.GenreOverview.GetGenrePercentages();
        // A threshold of 50 shows the item once its genre's percentage is at least 50.
        var items = _items.Where(item =>
            item.Genre == Book.Genre.None || percentages[item.Genre] >= item.GenrePercentageUnlockedAt);
        var upgrades = new[] { _workstationItem, _selfCheckoutItem, _voombaStationItem, _directionSignItem, _storageItem }
            .Where(item => _unlockedItems.Contains(item.DisplayName));
        return items.Concat(upgrades).ToGodotArray();
    }

    private void HandleItemChosen(ItemResource item)
    {
        // Emitting AccountBalanceChanged also redraws the Hud's money label, which listens to that
        // signal.
        if (!Global.Player.HasEnoughMoneyToBuy(item.Cost))
        {
            SoundPlayer.Failure();
            Global.EventBus.EmitSignal(EventBus.SignalName.AccountBalanceChanged, false, false);
            return;
        }

        // The menu closes and the UI is released before listeners handle the selection.
        CloseContext();
        EmitSignal(SignalName.ItemSelected, item);
    }

    private void StartMode(StringName signal)
    {
        CloseContext();
        EmitSignal(signal);
    }

    private void UnlockUpgrade(ItemResource item)
    {
        // Repeated unlock signals are ignored, so the unlocking menu opens once per upgrade.
        if (_unlockedItems.Contains(item.DisplayName))
        {
            return;
        }

        _unlockedItems.Add(item.DisplayName);
        _unlockingFurnitureMenu.Open(new Array<ItemResource> { item });
    }

    private async void HandleBookSold(BookResource book, int price)
    {
        // Let the genre overview count the sale first.
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        // Items with a threshold of 0 are left out, and intersecting with the available list keeps
        // only those whose threshold is now reached.
        var newlyUnlocked = _items.Where(item => item.GenrePercentageUnlockedAt > 0 && !_unlockedItems.Contains(item.DisplayName))
            .Intersect(GetAvailableItems()).ToGodotArray();
        if (newlyUnlocked.Count == 0)
        {
            return;
        }

        // Recording the names keeps later sales from announcing the same item again.
        _unlockedItems.AddRange(newlyUnlocked.Select(item => item.DisplayName));
        _unlockingFurnitureMenu.Open(newlyUnlocked);
    }

    public void CloseContext()
    {
        Visible = false;
        UiStateManager.ClosedMenu();
    }

    public void Save(Dictionary globalSaveData)
    {
        globalSaveData["FurniturePlacerMenu"] = new Dictionary
        {
            { "unlockedItems", _unlockedItems }
        };
    }

    private void LoadSaveData()
    {
        // A new game, or a save without this entry, keeps the empty list.
        if (!Global.IsExistingSave || !Global.GlobalSaveData.TryGetValue("FurniturePlacerMenu", out var data))
        {
            return;
        }

        _unlockedItems = data.AsGodotDictionary()["unlockedItems"].AsGodotArray<string>();
    }
}
