/*
 * Shows a popup listing newly unlocked items once no other UI state is active. It then registers
 * itself with UiStateManager and rebuilds its list with one scene instance per item. Closing hides
 * it and releases the UI state one frame later.
 */
using Godot;
using System;
using Godot.Collections;

public partial class UnlockingFurnitureMenu : BControl, IUiContext
{
	[Export] private PackedScene _unlockedFurnitureItemScene;
	[Export] private Control _unlockedFurnitureItemContainer;
	[Export] private Button _closeButton;

	public override void _Ready()
	{
		_closeButton.ButtonDown += CloseContext;
		Visible = false;
	}

	public async void Open(Array<ItemResource> unlockingItems)
	{
		if (UiStateManager.CurrentState != UiStateManager.State.None)
		{
			// If another menu is open, opening waits for the event bus to report the UI free.
			// Because the method is async void, callers return before the list is built.
			await ToSignal(Global.EventBus, EventBus.SignalName.UiIsFree);
		}
	
		Visible = true;
		_closeButton.GrabFocus();
		UiStateManager.OpenMenu(this, UiStateManager.State.UnlockingFurnitureMenu);
		
		foreach (Node child in _unlockedFurnitureItemContainer.GetChildren())
		{
			// QueueFree removes old entries at the end of the frame rather than immediately.
			child.QueueFree();
		}
		
		foreach (ItemResource itemResource in unlockingItems)
		{
			UnlockedFurniture itemInstance = _unlockedFurnitureItemScene.Instantiate<UnlockedFurniture>();
			
			_unlockedFurnitureItemContainer.AddChild(itemInstance);
			
			// This runs after AddChild, so the entry is already in the tree when its name and icon
			// are set.
			itemInstance.Instantiate(itemResource);
		}
	}

	public async void CloseContext()
	{
		Visible = false;
		await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
		UiStateManager.ClosedMenu();
	}
}
