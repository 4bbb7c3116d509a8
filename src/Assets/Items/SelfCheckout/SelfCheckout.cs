/*
 * Self-checkout furniture that tracks the customer being served. A caller sets the customer with
 * NextCustomer, then awaits Checkout, which waits, pays the player, announces the sale and clears
 * the customer. Closing the shop also clears it.
 */
using Godot;
using System;
using System.Threading.Tasks;

public partial class SelfCheckout : Furniture
{

	[Export] private Node2D _servePosition;

	public RandomNpc CurrentCustomer { get; private set; }


	public override void _Ready()
	{
		Global.EventBus.CloseShop += HandleCloseShop;
		base._Ready();
	}

	private void HandleCloseShop()
	{
		CurrentCustomer = null;
	}

	public override void Interact(Player player)
	{
	}

    internal Vector2 GetServePosition()
    {
        return _servePosition.GlobalPosition;
    }

    internal void NextCustomer(RandomNpc randomNpc)
    {
		CurrentCustomer = randomNpc;
    }

    internal async Task Checkout(BookResource bookToBuy, RandomNpc randomNpc)
    {
        // With integer arguments this picks a whole-number delay of 2 or 3.
        BTimer timer = CreateTimer(GD.RandRange(2, 3));
        await ToSignal(timer, Timer.SignalName.Timeout);

		// The cast truncates: a sell price of 10 with multiplier 1.25 gives 12.5, paid as 12.
		int sellPrice = (int)(bookToBuy.GetSellPrice() * randomNpc.BonusMultiplier);
		Global.Player.AddMoney(sellPrice);

		Global.EventBus.EmitSignal(EventBus.SignalName.BookSold, bookToBuy, sellPrice);

		CurrentCustomer = null;
    }
}
