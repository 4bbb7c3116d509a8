/*
 * Keeps a crowd of wandering RandomNpc children alive, spawning one per physics frame whenever
 * their count is below a limit that rises during the noon rush, and sends customers to the shop on
 * a timer while it is open. Open and close events from the event bus start and stop that timer.
 * Spawning stays blocked until LoadSaveData has restored saved NPCs or found no save. Save and
 * LoadSaveData carry the NPC list and the timer state across sessions through the global save
 * dictionary.
 */
using Godot;
using System;
using System.Linq;

public partial class NpcSpawner : BNode, ISaveAble
{
	#region Variables
	// Nodes
	[Export] private Shop _shop;
	[Export] private PackedScene _randomNpcScene;
	[Export] private Node2D _spawnLocationParent;
	[Export] private Node2D _disappearLocationParent;
	[Export] private Node2D _shopLocationParent;
	[Export] private Node2D _mapLocationParent;
	
	// Child locations of the parent nodes
	private Godot.Collections.Array<Node2D> _spawnLocations;
	private Godot.Collections.Array<Node2D> _disappearLocations;
	private Godot.Collections.Array<Node2D> _shopLocations;
	private Godot.Collections.Array<Node2D> _mapLocations;
	private Timer _nextCustomerTimer;
	private bool _isLoaded = false;
	
	// Config
	private bool _hasAfternoonMessageDisplayed = false;
	/// <summary>
	/// Current cap on live RandomNpc children; _PhysicsProcess recomputes it every frame.
	/// </summary>
	private int _npcLimit = 20;

	// Initialized
	private Godot.Collections.Array<string> _npcNames = new();

	#endregion Variables

	#region Godot Methods
	public override void _Ready()
	{
		_spawnLocations = ArrayHelper.ToGodotArray(_spawnLocationParent.GetChildren().Select(x => x as Node2D));
		_disappearLocations = ArrayHelper.ToGodotArray(_disappearLocationParent.GetChildren().Select(x => x as Node2D));
		_shopLocations = ArrayHelper.ToGodotArray(_shopLocationParent.GetChildren().Select(x => x as Node2D));
		_mapLocations = ArrayHelper.ToGodotArray(_mapLocationParent.GetChildren().Select(x => x as Node2D));

		AddToGroup("Persist");

		_nextCustomerTimer = new Timer()
		{
			Autostart = false,
			OneShot = false
		};

		_nextCustomerTimer.Timeout += SendNextCustomer;
		AddChild(_nextCustomerTimer);

		Global.EventBus.OpenShop += HandleOpenShop;
		Global.EventBus.CloseShop += HandleCloseShop;

		// Not awaited: LoadSaveData yields a frame before doing any work, so the name list below
		// is filled before _isLoaded can turn true and spawning begins.
		LoadSaveData();

		using var file = FileAccess.Open("res://Assets/Misc/NpcSpawner/NpcNames.txt", FileAccess.ModeFlags.Read);
		string npcNamesString = file.GetAsText();

		// Blank lines are dropped, carriage returns are stripped, and duplicates are removed, so
		// "Ann\r\nBo\r\n\r\nAnn" gives Ann and Bo.
		_npcNames = ArrayHelper.ToGodotArray(npcNamesString.Split("\n").Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x.Replace("\r", "")).Distinct());
	}

	public override void _Process(double delta)
	{
	}

	public override void _PhysicsProcess(double delta)
	{
		var allNpcs = GetChildren();

		// Adds at most one NPC per physics frame, so the crowd grows gradually up to the limit.
		if (allNpcs.Count(x => x is RandomNpc) < _npcLimit && _isLoaded)
		{
			SpawnNextCustomer();
		}

		var hour = Global.Level.TimeManager.Hour;

		// The flag lets the notice fire only once until HandleCloseShop resets it.
		if (hour == 12 && !_hasAfternoonMessageDisplayed)
		{
			_hasAfternoonMessageDisplayed = true;
			Global.EventBus.EmitSignal(EventBus.SignalName.FireNotification, "Afternoon rush starting\n(more people in town)");
		}

		// The cap is 35 for hours 12 through 14 and 20 otherwise; the new value takes effect on
		// the next frame's check.
		_npcLimit = (hour >= 12 && hour <= 14) ? 35 : 20;
	}
    #endregion Godot Methods

	#region Methods
	public bool IsNpcCloseToOtherNpc(RandomNpc randomNpc)
	{
		var allNpcs = GetAllNpcs();

		foreach(RandomNpc npc in allNpcs)
		{
			if (randomNpc != npc)
			{
				// Returns true at the first other NPC closer than 4 units.
				if (randomNpc.GlobalPosition.DistanceTo(npc.GlobalPosition) < 4)
				{
					return true;
				}
			}
		}

		return false;
	}

	private void HandleCloseShop()
	{
		_hasAfternoonMessageDisplayed = false;
		_nextCustomerTimer.Stop();
	}

	private void HandleOpenShop()
	{
		var validWalkingCustomers = ArrayHelper.ToGodotArray(GetChildren().OfType<RandomNpc>().Where(x => x.CanWalkToShop()).OrderBy(x => x.DistanceToShop()));

		if (validWalkingCustomers.Any())
		{
			validWalkingCustomers.PickRandom().InitiateWalkToShopIntention();
		}

		// The first timed customer follows 5 seconds after opening; SendNextCustomer then sets
		// each later interval.
		_nextCustomerTimer.Start(5);
	}

	public Godot.Collections.Array<RandomNpc> GetAllNpcs()
	{
		return ArrayHelper.ToGodotArray(GetChildren().OfType<RandomNpc>());
	}

	private void SendNextCustomer()
	{
		var validWalkingCustomers = ArrayHelper.ToGodotArray(GetChildren().OfType<RandomNpc>().Where(x => x.CanWalkToShop()));

		if (validWalkingCustomers.Any())
		{
			validWalkingCustomers.PickRandom().InitiateWalkToShopIntention();
		}

		// The wait is a random 0.5 to 2 in-game hours, converted to real seconds, so a 1.2 hour
		// draw waits however long 1.2 game hours take.
		_nextCustomerTimer.Start(TimeManager.GetInGameHourInRealSeconds(GD.RandRange(.5f, 2f)));
	}

	private void SpawnNextCustomer()
	{
		var newRandomNpc = _randomNpcScene.Instantiate<RandomNpc>();
		newRandomNpc.GlobalPosition = _spawnLocations.PickRandom().GlobalPosition;

		var disappearLocation = _disappearLocations.PickRandom();

		BookResource chosenBook = null;

		// Two map points and one shop point are shuffled, so the shop visit can come first, second
		// or third on the route.
		var npcPoints = new Godot.Collections.Array<Vector2>() { _mapLocations.PickRandom().GlobalPosition, _shopLocations.PickRandom().GlobalPosition, _mapLocations.PickRandom().GlobalPosition };

		npcPoints.Shuffle();

		// Only 40% of NPCs consider a book, and half of those keep one, so about 20% spawn wanting
		// a book.
		if (GD.Randf() < .4f)
		{
			var availableBooks = ArrayHelper.ToGodotArray(_shop.AvailableBookTitles.Select(x => Global.BookLoader.GetBook(x)));
			var availableGenres = ArrayHelper.ToGodotArray(_shop.GetCurrentlyStockedBooks().Select(x => x.Genre));

			// When stocked books exist, the choice narrows to available titles of one randomly
			// picked stocked genre.
			if (availableGenres.Any())
			{
				var randomGenre = availableGenres.PickRandom();
				availableBooks = ArrayHelper.ToGodotArray(_shop.AvailableBookTitles.Select(x => Global.BookLoader.GetBook(x)).Where(y => y.Genre == randomGenre));
			}

			chosenBook = GD.Randf() < .5f ? availableBooks.PickRandom() : null;
		}

		var name = _npcNames.PickRandom();
		
		newRandomNpc.Instantiate(_shop, disappearLocation.GlobalPosition, chosenBook, null, Global.Player.CharacterCreator, npcPoints, name);
		AddChild(newRandomNpc);
	}

	public void Save(Godot.Collections.Dictionary globalSaveData)
	{
		var randomNpcs = new Godot.Collections.Array<Godot.Collections.Dictionary>();

		foreach (Node node in GetChildren())
		{
			if (node is RandomNpc randomNpc)
			{
				var npcSaveData = randomNpc.GetSaveData();
				randomNpcs.Add(npcSaveData);
			}
		}

		// An existing NpcSpawner entry is left untouched.
		if (!globalSaveData.ContainsKey("NpcSpawner"))
		{
			globalSaveData["NpcSpawner"] = new Godot.Collections.Dictionary()
			{
				{ "allRandomNpcs", randomNpcs },
				{ "nextNpcSpawnTimer", _nextCustomerTimer.TimeLeft },
				{ "isNpcSpawnTimerRunning", _nextCustomerTimer.IsStopped() }
			};
		}
	}

	public async void LoadSaveData()
	{
		// Waits one process frame so the scene tree is ready before save data is read.
		await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
		
		// With no save, or no NpcSpawner entry, spawning is simply unblocked.
		if (!Global.IsExistingSave)
		{
			_isLoaded = true;
			return;
		}

		var globalSave = Global.GlobalSaveData;
		if (!globalSave.ContainsKey("NpcSpawner"))
		{
			_isLoaded = true;
			return;
		}

		var savedCharacters = globalSave["NpcSpawner"].AsGodotDictionary();

		var randomNpcs = savedCharacters["allRandomNpcs"].AsGodotArray<Godot.Collections.Dictionary>();
		foreach (var randomNpcData in randomNpcs)
		{
			var npc = _randomNpcScene.Instantiate<RandomNpc>();

			AddChild(npc);
			// Each NPC is in the tree for a frame before InstantiateFromSave applies its saved
			// state.
			await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);

			npc.InstantiateFromSave(_shop, randomNpcData, Global.Player.CharacterCreator);
		}

		var isNpcSpawnTimerRunning = savedCharacters["isNpcSpawnTimerRunning"].AsBool();
		var nextNpcSpawnTimer = savedCharacters["nextNpcSpawnTimer"].AsDouble();

		// The stored flag holds IsStopped() from Save, so the timer resumes with its remaining
		// time only when that flag is false.
		if (!isNpcSpawnTimerRunning)
		{
			_nextCustomerTimer.Start(nextNpcSpawnTimer);
		}

		await ToSignal(GetTree(), SceneTree.SignalName.PhysicsFrame);

        // Set only after a physics frame, so _PhysicsProcess counts the restored NPCs before
        // topping up.
        _isLoaded = true;
    }
	#endregion Methods
}
