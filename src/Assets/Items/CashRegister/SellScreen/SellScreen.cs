/*
 * Runs a checkout panel where the player makes change for a customer by pressing the 1, 2 and 5
 * buttons. Open prices the book, picks a random change amount, fills the labels and registers the
 * panel with UiStateManager. Each key press adds to a running total. When the total equals the
 * change, the sale completes: money is added, BookSold is raised on the event bus, the panel
 * closes, CheckoutFinished fires and inspiration rises.
 */
using Godot;

public partial class SellScreen : BControl, IUiContext
{
    [Export] private BookDetails _checkoutBookDetails;
    [Export] private Button _one;
    [Export] private Button _two;
    [Export] private Button _five;
    [Export] private Label _currentValueLabel;
    [Export] private Label _retailPriceLabel;
    [Export] private Label _bonusLabel;
    [Export] private Label _finalPriceLabel;
    [Export] private Label _customerGaveLabel;
    [Export] private Label _changeLabel;

    private BookResource _bookToBuy;
    private int _changeNeeded;
    private int _currentTotal;
    private RandomNpc _currentCustomer;
    private int _bookPrice;

    [Signal]
    public delegate void CheckoutFinishedEventHandler();

    public override void _Ready()
    {
        _one.ButtonDown += () => HandleKeyButtonPressed(1);
        _two.ButtonDown += () => HandleKeyButtonPressed(2);
        _five.ButtonDown += () => HandleKeyButtonPressed(5);
        Visible = false;
    }

    private void HandleKeyButtonPressed(int amount)
    {
        // A press that would go past the target is ignored, so the total can only climb toward it;
        // with change 4 and total 3, pressing 2 does nothing.
        if (_currentTotal + amount > _changeNeeded) return;
        _currentTotal += amount;
        if (_changeNeeded == _currentTotal)
        {
            // The player is credited the book price, not the change counted out.
            Global.Player.AddMoney(_bookPrice);
            Global.EventBus.EmitSignal(EventBus.SignalName.BookSold, _currentCustomer.BookToBuy, _bookPrice);
            _currentCustomer = null;
            CloseContext();
            EmitSignal(SignalName.CheckoutFinished);
            this.Global.Player.InspirationMeter.GainInspiration(2);
        }
        else
        {
            _currentValueLabel.Text = _currentTotal.ToString();
        }
    }

    public void Open(RandomNpc customer, BookResource bookToBuy)
    {
        // Opening is refused while any other UI state is active.
        if (UiStateManager.CurrentState != UiStateManager.State.None) return;
        
        // The int cast truncates: a price of 10 with a 1.25 multiplier gives 12.5, then 12.
        _bookPrice = (int)(bookToBuy.GetSellPrice() * customer.BonusMultiplier);
        
        _one.GrabFocus();
        _checkoutBookDetails.Select(bookToBuy, _bookPrice);
        _currentCustomer = customer;
        _bookToBuy = bookToBuy;
        _currentTotal = 0;
        // An integer between 1 and 20 inclusive, so there is always change to count.
        _changeNeeded = GD.RandRange(1, 20);
        _currentValueLabel.Text = "0";
        
        _retailPriceLabel.Text = $"£{bookToBuy.GetSellPrice()} - Retail Price";
        _bonusLabel.Text = $"{customer.BonusMultiplier:0.##}x - Bonus";
        _finalPriceLabel.Text = $"£{_bookPrice} - Final Price";
        // The customer's payment is shown as the price plus the change, so the change is the
        // difference.
        _customerGaveLabel.Text = $"£{_bookPrice + _changeNeeded} - Customer gave";
        _changeLabel.Text = $"£{_changeNeeded} - Change (Select on the left)";
        
        Visible = true;
        UiStateManager.OpenMenu(this, UiStateManager.State.SellScreen);
    }

    public async void CloseContext()
    {
        Visible = false;
        // UiStateManager is told of the close only on the next processed frame, after the panel is
        // already hidden.
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        UiStateManager.ClosedMenu();
    }
}
