/*
 * Fills one report row with a name and a pound amount, green when zero or above, red when
 * negative.
 */
using System;
using Godot;

public partial class EndOfDayReportEntry : HBoxContainer
{
	[Export] private Label _name;
	[Export] private Label _price;

	public void Instantiate(String name, int price)
	{
		this._name.Text = name;
		this._price.Text = $"£ {price}";
		_price.Modulate = price >= 0 ? new Color("21983d") : new Color("cb2a2a");
	}
}
