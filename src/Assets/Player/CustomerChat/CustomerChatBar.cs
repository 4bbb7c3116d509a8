/*
 * Runs a meter for one customer on a slider. Initiate sets a random start value and random drain
 * and gain rates. Activate starts the meter: each physics tick drains the slider and each press of
 * the configured input action raises it. IsSuccess checks whether the value lies strictly between
 * 40 and 160.
 */
using Godot;

public partial class CustomerChatBar : Control
{
	[Export] private GameNpcPortrait _gameNpcPortrait;
	[Export] private VSlider _slider;
	[Export] private string _keyToListen;
	[Export] private PackedScene _oneKeyScene;
	[Export] private PackedScene _twoKeyScene;
	[Export] private PackedScene _threeKeyScene;
	[Export] private PackedScene _fourKeyScene;
	[Export] private Control _container;
	[Export] private TextureRect _successIcon;

	private int _customerLoseInterest;
	private int _customerGainAmount;

	public bool IsActive { get; private set; }
	public RandomNpc Npc { get; private set; }

	public override void _Ready()
	{
		Hide();

		// Only these four action names add a key prompt; any other name adds none.
		switch (_keyToListen)
		{
			case "customer_chat_npc_one":
				{
					_container.AddChild(_oneKeyScene.Instantiate<Control>());
					break;
				}
			case "customer_chat_npc_two":
				{
					_container.AddChild(_twoKeyScene.Instantiate<Control>());
					break;
				}
			case "customer_chat_npc_three":
				{
					_container.AddChild(_threeKeyScene.Instantiate<Control>());
					break;
				}
			case "customer_chat_npc_four":
				{
					_container.AddChild(_fourKeyScene.Instantiate<Control>());
					break;
				}
		}
	}

	public override void _Input(InputEvent @event)
	{
		if (!IsActive)
		{
			return;
		}

		if (@event.IsActionPressed(_keyToListen))
		{
			_slider.Value = _slider.Value + _customerGainAmount;
		}
	}

	public void Initiate(RandomNpc npc)
	{
		Npc = npc;

		_gameNpcPortrait.Initiate(npc, _slider);
		// The bar is shown but stays inactive until Activate, so it neither drains nor reacts to
		// input.
		Visible = true;

		// A start of 140–180 begins near or above the top of the success range.
		_slider.Value = GD.RandRange(140, 180);
		_customerLoseInterest = GD.RandRange(80, 100);
		_customerGainAmount = GD.RandRange(40, 80);
	}

	public void Hide()
	{
		Visible = false;
		IsActive = false;

		_successIcon.Visible = false;
	}

	public override void _PhysicsProcess(double delta)
	{
		if (!IsActive)
		{
			return;
		}

		// For example, a drain rate of 90 with a delta of 1/60 lowers the value by 1.5 per tick.
		double subtractableAmount = _customerLoseInterest * delta;
		_slider.Value = _slider.Value - subtractableAmount;
	}

	public bool IsSuccess()
	{
		double value = _slider.Value;
		bool success = value > 40 && value < 160;

		if (success)
		{
			// The icon stays visible until Hide clears it.
			_successIcon.Visible = true;
		}

		return success;
	}

	public void Activate()
	{
		IsActive = true;
	}

	public void GameEnded()
	{
		IsActive = false;
	}
}
