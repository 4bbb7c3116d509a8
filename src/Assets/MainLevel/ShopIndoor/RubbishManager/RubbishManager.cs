/*
 * Drops rubbish piles near random characters inside the shop while it is open, and saves and
 * restores those piles and the spawn timer. _Ready creates the timer before LoadSaveData, because
 * restoring may restart it. OpenShop starts the timer and CloseShop stops it. Each timeout
 * reschedules the timer and may spawn one pile as a child of this node. GetRubbishPiles and Save
 * find the piles by scanning those children.
 */
using System.Linq;
using Godot;
using Godot.Collections;

public partial class RubbishManager : BNode, ISaveAble
{
    [Export]
    private PackedScene _rubbishScene;

    [Export]
    private Area2D _shopArea;

    [Export]
    private Shop _shop;

    public override void _Ready()
    {
        AddToGroup("Persist");
        // Every Start call passes a fresh random wait of 0.5 to 1.5 in-game hours, converted to
        // real seconds, so the interval changes each cycle.
        _nextRubbishTimer = new Timer
        {
            Autostart = false,
            OneShot = false
        };

        _nextRubbishTimer.Timeout += SpawnNextRubbish;
        AddChild(_nextRubbishTimer);
        base._Ready();
        Global.EventBus.OpenShop += HandleOpenShop;
        Global.EventBus.CloseShop += HandleCloseShop;
        LoadSaveData();
    }

    private Timer _nextRubbishTimer;

    private void HandleCloseShop()
    {
        _nextRubbishTimer.Stop();
    }

    private void HandleOpenShop()
    {
        _nextRubbishTimer.Start(TimeManager.GetInGameHourInRealSeconds(GD.RandRange(0.5, 1.5)));
    }

    private void SpawnNextRubbish()
    {
        // Candidate carriers are the NPCs located indoors, plus the player when indoors.
        var carriers = new Array<BCharacterBody2D>(Global.Level.NpcSpawner.GetAllNpcs()
            .Where(x => x.Location == DoorTeleporter.Location.Indoor).ToList());

        Vector2 RandomVector() => new Vector2(GD.RandRange(-8, 8), GD.RandRange(-8, 8));

        if (Global.Player.CurrentLocation == DoorTeleporter.Location.Indoor)
        {
            carriers.Add(Global.Player);
        }

        // The timer is rescheduled before the early returns, so spawning continues even when no
        // pile is made this time.
        _nextRubbishTimer.Start(TimeManager.GetInGameHourInRealSeconds(GD.RandRange(0.5, 1.5)));

        if (!carriers.Any())
        {
            return;
        }

        var carrier = carriers.PickRandom();

        // Skips about 30% of timeouts even when a carrier exists.
        if (GD.Randf() < 0.3f)
        {
            return;
        }

        // Each axis is offset by an integer from -8 to 8. For example, a carrier at (100, 40) with
        // offset (-3, 7) gives (97, 47) before the shop adjusts it.
        var position = carrier.GlobalPosition + RandomVector();

        position = Global.Level.Shop.GetFixedRubbishGlobalPosition(position);

        var rubbish = _rubbishScene.Instantiate<Rubbish>();
        AddChild(rubbish);
        rubbish.GlobalPosition = position;
    }

    public Array<Rubbish> GetRubbishPiles()
    {
        var children = new Array<Rubbish>();

        foreach (var child in GetChildren())
        {
            if (child is Rubbish rubbishPile)
            {
                children.Add(rubbishPile);
            }
        }

        return children;
    }

    public void Save(Dictionary globalSaveData)
    {
        var rubbishDatas = new Array<Dictionary>();

        foreach (var child in GetChildren())
        {
            if (child is Rubbish rubbish)
            {
                rubbishDatas.Add(rubbish.GetSaveData());
            }
        }

        // The stopped flag is saved along with the time left, so a timer stopped because the shop
        // is closed is not restarted on load.
        globalSaveData.Add(nameof(RubbishManager), new Dictionary
        {
            { "rubbishDatas", rubbishDatas },
            { "rubbishTimerLeft", _nextRubbishTimer.TimeLeft },
            { "rubbishTimerStopped", _nextRubbishTimer.IsStopped() }
        });
    }

    public void LoadSaveData()
    {
        // A new game has no piles, and the timer waits for OpenShop.
        if (!Global.IsExistingSave)
        {
            return;
        }

        if (Global.GlobalSaveData.TryGetValue(nameof(RubbishManager), out var data))
        {
            var saveData = data.AsGodotDictionary();

            var rubbishDatas = saveData["rubbishDatas"];

            foreach (var rubbishData in rubbishDatas.AsGodotArray<Dictionary>())
            {
                var rubbish = _rubbishScene.Instantiate<Rubbish>();
                AddChild(rubbish);
                // Only the x and y entries are read back into each recreated pile.
                rubbish.GlobalPosition = new Vector2((float)rubbishData["x"], (float)rubbishData["y"]);
            }

            rubbishDatas = saveData["rubbishTimerStopped"];

            // A running timer resumes with its saved remaining seconds instead of a new random
            // wait.
            if (!rubbishDatas.AsBool())
            {
                rubbishDatas = saveData["rubbishTimerLeft"];
                var timeLeft = rubbishDatas.AsDouble();
                _nextRubbishTimer.Start(timeLeft);
            }
        }
    }
}
