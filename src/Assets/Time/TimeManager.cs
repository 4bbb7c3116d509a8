/*
 * Runs the shop's day clock, where Time counts in-game minutes in units of
 * _inGameToRealMinuteDuration and advances three minutes per real second while unpaused. The
 * OpenShop event unpauses it. Each frame checks for 16:00 to send one closing-soon notification,
 * and for 17:00 to reset to 10:00, pause, increment the day and emit CloseShop. Save and
 * LoadSaveData persist the time, the pause state and the day under the "DayNightCycle" key.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Godot;
using Godot.Collections;


[SuppressMessage("ReSharper", "UnusedMember.Global", Justification = "Intended for use by other classes")]
public partial class TimeManager : BNode, ISaveAble
{
	private float _inGameToRealMinuteDuration = 0.004363323f;
	public double Time;
	private const float _inGameSpeed = 3;
	private const int MinutesPerDay = 1440;
	private const int MinutesPerHour = 60;
	private double _pastMinute = -1;

	public static float GetInGameHourInRealSeconds(double hour)
		=> GetInGameHourInRealSeconds((float)hour);

	public static float GetInGameHourInRealSeconds(int hour)
		=> GetInGameHourInRealSeconds((float)hour);

	/// <summary>
	/// Dividing 60 by the speed of 3 gives 20 real seconds per in-game hour, so 7 hours gives 140
	/// seconds.
	/// </summary>
	public static float GetInGameHourInRealSeconds(float hour)
		// one game hour is one in game minute.
		=> hour * MinutesPerHour / _inGameSpeed;

	private bool _isPaused = true;
	private int _day = 1;
	private bool _hasFiredClosingSoonMessage = false;

	/// <summary>
	/// Time divided by the unit gives whole in-game minutes, wrapped to one day, so 990 minutes
	/// gives hour 16 and minute 30.
	/// </summary>
	public int Hour => (int)System.Math.Round(Time / _inGameToRealMinuteDuration) % MinutesPerDay / MinutesPerHour;
	public int Minute => (int)System.Math.Round(Time / _inGameToRealMinuteDuration) % MinutesPerDay % MinutesPerHour;
	public int Day => _day;


	public override void _Ready()
	{
		AddToGroup("Persist");
		// 600 minutes is 10:00, the opening time, and LoadSaveData may then overwrite it.
		Time = _inGameToRealMinuteDuration * 60 * 10;
		Global.EventBus.OpenShop += () => _isPaused = false;

		LoadSaveData();
	}

	public override void _Process(double delta)
	{
		if (!_isPaused)
		{
			Time += (delta * _inGameToRealMinuteDuration) * _inGameSpeed;
		}

		if (Hour is 16 && !_hasFiredClosingSoonMessage)
		{
			_hasFiredClosingSoonMessage = true;
			Global.EventBus.EmitSignal(EventBus.SignalName.FireNotification, "Shop closing soon!");
		}

		if (Hour == 17 && !_isPaused)
		{
			Time = _inGameToRealMinuteDuration * 60 * 10;
			// Resetting to 10:00 and pausing holds the clock until the next OpenShop event.
			_isPaused = true;
			_hasFiredClosingSoonMessage = false;
			_day++;
			Global.EventBus.EmitSignal(EventBus.SignalName.CloseShop);
		}

		if (Input.IsKeyPressed(Key.F2) && !_isPaused && Global.IsDevBuild)
		{
			// Jumping to 17:00 makes the close branch run on the next frame.
			Time = _inGameToRealMinuteDuration * 60 * 17;
		}
	}

	public string GetCurrentTimeString()
	{
		return $"{Hour:D2}:{Minute:D2}";
	}

	public int GetCurrentDay()
	{
		return _day;
	}

	public void Save(Dictionary globalSaveData)
	{
		globalSaveData.Add("DayNightCycle", new Dictionary
		                                    {
			                                    {"time", Time},
			                                    {"_isPaused", _isPaused},
			                                    {"_day", _day},
		                                    });
	}

	public void LoadSaveData()
	{
		if (!Global.IsExistingSave)
		{
			return;
		}

		// A save without this entry, or without "time", falls back to 10:00.
		if (Global.GlobalSaveData.TryGetValue("DayNightCycle", out Variant variant))
		{
			Dictionary day = variant.AsGodotDictionary();

			if (day.TryGetValue("time", out Variant time))
			{
				Time = time.AsDouble();
			}
			else
			{
				Time = _inGameToRealMinuteDuration * 60 * 10;
			}

			_isPaused = day["_isPaused"].AsBool();
			_day = day["_day"].AsInt32();
		}
		else
		{
			Time = _inGameToRealMinuteDuration * 60 * 10;
		}
	}
}
