/*
 * Shows on-screen hints for player actions, each hint an exported Control that other code turns on
 * and off through the public Show and Hide methods. The panel starts hidden. Every frame it is
 * made visible only while at least one hint is showing and the UI state is None. Shop open and
 * close events from the event bus toggle the build-menu, genre-overview and upgrades hints.
 */
using Godot;
using System;

public partial class Keybindings : BControl
{
	/// <summary>
	/// Each of these seventeen controls must be assigned in the scene, because _Ready calls Hide on
	/// every one of them and a missing assignment throws there.
	/// </summary>
	[Export]
	Control _dropBook, _cleanRubbish, _pickUpBook, _openShelf, _pointToShelf, _openShop, _openCashRegister, _holdToServe, _talkToPerson, _openGenreOverview, _openBuildMenu,
	_startCustomerChat, _openWorkstation, _openCharacterCreator, _openUpgradesMenu, _openVoombaStationMenu, _openStorage;

    public override void _Ready()
	{
		_dropBook.Hide();
		_cleanRubbish.Hide();
		_pickUpBook.Hide();
		_openShelf.Hide();
		_pointToShelf.Hide();
		_openShop.Hide();
		_openCashRegister.Hide();
		_holdToServe.Hide();
		_talkToPerson.Hide();
		_openGenreOverview.Hide();
		_openBuildMenu.Hide();
		_startCustomerChat.Hide();
		_openWorkstation.Hide();
		_openCharacterCreator.Hide();
		_openUpgradesMenu.Hide();
		_openVoombaStationMenu.Hide();
		_openStorage.Hide();
		Hide();

		// Only the build-menu, genre-overview and upgrades hints react to shop state; the other
		// hints depend solely on outside calls.
		Global.EventBus.OpenShop += this.HandleOpenShop;
		Global.EventBus.CloseShop += this.HandleCloseShop;
	}

    /// <summary>
    /// Closing the shop shows the three menu hints, then a 40-second scene-tree timer hides them
    /// again by reusing HandleOpenShop, whether or not the shop has reopened. Being async void, the
    /// event call returns at once, and each close starts its own timer.
    /// </summary>
    private async void HandleCloseShop()
    {
		ShowOpenBuildMenu();
		ShowOpenGenreOverview();
		ShowOpenUpgrades();

		await ToSignal(GetTree().CreateTimer(40.0f), Godot.SceneTreeTimer.SignalName.Timeout);

		HandleOpenShop();
    }

    private void HandleOpenShop()
    {
		HideOpenBuildMenu();
		HideOpenGenreOverview();
		HideOpenUpgrades();
    }

    public override void _Process(double delta)
	{
		if (_dropBook.Visible || _cleanRubbish.Visible || _pickUpBook.Visible || _openShelf.Visible || _pointToShelf.Visible || _openShop.Visible || _openCashRegister.Visible || _holdToServe.Visible
		|| _talkToPerson.Visible || _openGenreOverview.Visible || _openBuildMenu.Visible || _startCustomerChat.Visible || _openWorkstation.Visible || _openCharacterCreator.Visible || _openUpgradesMenu.Visible || _openVoombaStationMenu.Visible
		|| _openStorage.Visible)
		{
			Visible = true;
		}
		else
		{
			Visible = false;
		}

		// This check runs after the hint check so it overrides it: any UI state other than None
		// hides the panel even with hints shown. The hints keep their own visibility, so the panel
		// returns once the state is None again.
		if(UiStateManager.CurrentState != UiStateManager.State.None)
		{
			Visible = false;
		}
	}

	/// <summary>
	/// The Show methods change only their one hint; the panel itself follows on the next _Process.
	/// </summary>
	public void ShowDropBook()
	{
		_dropBook.Show();
	}

	public void ShowCleanRubbish()
	{
		_cleanRubbish.Show();
	}

	public void ShowPickUpBook()
	{
		_pickUpBook.Show();
	}

	public void ShowOpenShelf()
	{
		_openShelf.Show();
	}
	public void ShowPointToShelf()
	{
		_pointToShelf.Show();
	}
	public void ShowOpenShop()
	{
		_openShop.Show();
	}
	public void ShowHoldToServe()
	{
		_holdToServe.Show();
	}
	public void ShowOpenCashRegister()
	{
		_openCashRegister.Show();
	}
	public void ShowTalkToPerson()
	{
		_talkToPerson.Show();
	}
	public void ShowOpenGenreOverview()
	{
		_openGenreOverview.Show();
	}
	public void ShowOpenBuildMenu()
	{
		_openBuildMenu.Show();
	}
	public void ShowCustomerChat()
	{
		_startCustomerChat.Show();
	}
	public void ShowOpenWorkstation()
	{
		_openWorkstation.Show();
	}
	public void ShowOpenCharacterCreator()
	{
		_openCharacterCreator.Show();
	}
	public void ShowOpenUpgrades()
	{
		_openUpgradesMenu.Show();
	}

	internal void ShowOpenVoombaStation()
	{
		_openVoombaStationMenu.Show();
	}

	public void ShowOpenStorage()
	{
		_openStorage.Show();
	}

	public void HideOpenStorage()
	{
		_openStorage.Hide();
	}

	public void HideOpenVoombaStation()
	{
		_openVoombaStationMenu.Hide();
	}
	
	public void HideOpenUpgrades()
	{
		_openUpgradesMenu.Hide();
	}

	public void HideOpenCharacterCreator()
	{
		_openCharacterCreator.Hide();
	}

	public void HideOpenWorkstation()
	{
		_openWorkstation.Hide();
	}
	public void HideCustomerChat()
	{
		_startCustomerChat.Hide();
	}
	public void HideOpenGenreOverview()
	{
		_openGenreOverview.Hide();
	}
	public void HideOpenBuildMenu()
	{
		_openBuildMenu.Hide();
	}

	/// <summary>
	/// Hiding the last visible hint makes the next _Process hide the whole panel.
	/// </summary>
	public void HideDropBook()
	{
		_dropBook.Hide();
	}

	public void HideCleanRubbish()
	{
		_cleanRubbish.Hide();
	}

	public void HidePickUpBook()
	{
		_pickUpBook.Hide();
	}
	public void HideOpenShelf()
	{
		_openShelf.Hide();
	}
	public void HidePointToShelf()
	{
		_pointToShelf.Hide();
	}
	public void HideOpenShop()
	{
		_openShop.Hide();
	}
	public void HideHoldToServe()
	{
		_holdToServe.Hide();
	}
	public void HideOpenCashRegister()
	{
		_openCashRegister.Hide();
	}
	public void HideTalkToPerson()
	{
		_talkToPerson.Hide();
	}

}
