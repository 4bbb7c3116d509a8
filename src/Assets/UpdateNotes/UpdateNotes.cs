/*
 * Shows a one-off notes screen only when Global.NeedLoadMigrationForPointOne is set, registering
 * it with UiStateManager and focusing the close button, and otherwise frees the node at once.
 */
using System.Diagnostics.CodeAnalysis;
using Godot;

namespace GameMenus;

[SuppressMessage("ReSharper", "UnusedMember.Global", Justification = "Signals")]
public partial class UpdateNotes : BCanvasLayer, IUiContext
{
	[Export] private Button _closeButton;
	
	public override void _Ready()
	{
		_closeButton.ButtonDown += CloseContext;

		if (!Global.NeedLoadMigrationForPointOne)
		{
			QueueFree();
			return;
		}
		
		Open();
	}

	private void Open()
	{
		UiStateManager.OpenMenu(this, global::UiStateManager.State.UpdateNotes, true);
		_closeButton.GrabFocus();
	}

	public void CloseContext()
	{
		UiStateManager.ClosedMenu();
		QueueFree();
	}
}
