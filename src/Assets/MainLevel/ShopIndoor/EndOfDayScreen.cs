/*
 * Builds the end-of-day profit report and closes it again. Open registers the screen with
 * UiStateManager and clears the previous entries. It then groups four lists (books sold, books
 * bought, furniture placed and furniture sold), adds one report entry per group and sums the
 * signed amounts into the profit shown at the bottom. CloseContext hides the screen and tells
 * UiStateManager one frame later.
 */
using Godot;
using System;
using System.Linq;
using Godot.Collections;

public partial class EndOfDayScreen : BControl, IUiContext
{
	[Export] private Control _reportList;
	[Export] private Label _profitAmountLabel;
	[Export] private Button _okButton;
	[Export] private PackedScene _endOfDayReportEntryScene;
    

    public override void _Ready()
	{
	    // The OK button is the way out of the screen, and the screen stays hidden until Open is
	    // called.
	    _okButton.ButtonDown += CloseContext;
	    Visible = false;
	}

	public void Open(Array<BookSold> booksSold, Array<ItemResource> furniturePlacedToday, Array<ItemResource> furnitureSoldToday, Array<BookResource> booksBoughtToday)
	{
            UiStateManager.OpenMenu(this, UiStateManager.State.EndOfDayScreen);
	    Visible = true;
		// QueueFree deletes nodes at the end of the frame, so the old entries are gone by the next
		// frame while the new ones are added now.
		foreach (var node in _reportList.GetChildren())
		{
		    node.QueueFree();
		}

		// Calculate profit
		int profit = 0;
		// Add sold books
		foreach (var group in booksSold.GroupBy(x => x.Book))
		{
		    var count = group.Count();
		    var reportEntry = _endOfDayReportEntryScene.Instantiate<EndOfDayReportEntry>();
		    
		    _reportList.AddChild(reportEntry);
		    var amount = group.Sum(x => x.Price);
		    reportEntry.Instantiate($"Sold {count}x: {group.Key.BookName}", amount);
		    profit += amount;
		}
        
		// Remove bought books
		foreach (var group in booksBoughtToday.GroupBy(x => x))
		{
		    var count = group.Count();
		    var reportEntry = _endOfDayReportEntryScene.Instantiate<EndOfDayReportEntry>();
		    
		    _reportList.AddChild(reportEntry);
		    // Purchases count against profit, so three copies at price 4 give -12.
		    var amount = -group.Key.Price * count;
		    reportEntry.Instantiate($"Bought {count}x: {group.Key.BookName}", amount);
		    profit += amount;
		}

		// Remove bought furniture
		foreach (var group in furniturePlacedToday.GroupBy(x => x))
		{
		    var count = group.Count();
		    var reportEntry = _endOfDayReportEntryScene.Instantiate<EndOfDayReportEntry>();
		    
		    _reportList.AddChild(reportEntry);
		    var amount = -group.Key.Cost * count;
		    reportEntry.Instantiate($"Bought {count}x: {group.Key.DisplayName}", amount);
		    profit += amount;
		}
		
		// Add sold furniture
		foreach (var group in furnitureSoldToday.GroupBy(x => x))
		{
		    var count = group.Count();
		    var reportEntry = _endOfDayReportEntryScene.Instantiate<EndOfDayReportEntry>();
		    
		    _reportList.AddChild(reportEntry);
		    // Sold furniture adds its Cost times the count as a positive amount.
		    var amount = group.Key.Cost * count;
		    reportEntry.Instantiate($"Sold: {group.Key.DisplayName}", amount);
		    profit += amount;
		}
		
		
		_profitAmountLabel.Text = $"£ {profit}";
		// A profit of zero still shows in green.
		_profitAmountLabel.Modulate = profit >= 0 ? new Color("21983d") : new Color("cb2a2a");
		
		// Focus goes to the OK button so keyboard or controller input can close the report.
		_okButton.GrabFocus();
	}

	
	
	public async void CloseContext()
	{
	    Visible = false;
		// UiStateManager.ClosedMenu runs only after the next process frame, not at the moment the
		// screen is hidden.
		await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
		UiStateManager.ClosedMenu();
	}
}
