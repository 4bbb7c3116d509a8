/*
 * When start_customer_chat is pressed outdoors, with no UI state, the shop open and NextTutorial
 * above 5, it gathers overlapping NPCs that can walk to the shop. It then shows the ripple and
 * exclamation mark for one second and hands those NPCs to the chat game.
 */
using Godot;
using System;

public partial class CustomerChat : BNode
{
	[Export] private Area2D _area;
	[Export] private CustomerChatGame _chatGame;
	[Export] private AnimatedSprite2D _ripple;
	[Export] private AnimatedSprite2D _exclamationMark;


	public override void _Ready()
	{
		_ripple.Visible = false;
		_exclamationMark.Visible = false;
    }

	public override void _Process(double delta)
	{
	}

	public override void _Input(InputEvent @event)
	{
		if(@event.IsActionPressed("start_customer_chat") && Global.Player.CurrentLocation == DoorTeleporter.Location.Outdoor && UiStateManager.CurrentState == UiStateManager.State.None && Global.Level.Shop.IsShopOpen && (int)Global.Level.Stefan.NextTutorial > 5)
		{
			Start();
		}
	}

	private async void Start()
	{
		Godot.Collections.Array<RandomNpc> allNpcs = new Godot.Collections.Array<RandomNpc>();
		// The list is fixed before the wait, so NPCs leaving the area meanwhile are still passed
		// on.
		foreach( Node2D body in _area.GetOverlappingBodies() )
		{
			if(body is RandomNpc npc && npc.CanWalkToShop())
			{
				allNpcs.Add(npc);
			}
		}

		_ripple.Frame = 0;
		_ripple.Visible = true;
		_exclamationMark.Frame = 0;
		_exclamationMark.Visible = true;

		SoundPlayer.GroupAdvertisement();
		// processAlways lets this timer run while the tree is paused.
		await ToSignal(GetTree().CreateTimer(1f, processAlways: true), SceneTreeTimer.SignalName.Timeout);
		_ripple.Visible = false;
		_exclamationMark.Visible = false;

		_chatGame.Open(allNpcs);
	}
}
