/*
 * Keeps the navigation polygon rebaked on a background thread as the level changes. Furniture and
 * book-stack events increment a pending counter, and BakeFinished decrements it. Each physics
 * frame starts a bake while requests remain and none is running.
 */
using Godot;

public partial class NavigationRegion : NavigationRegion2D
{
	public Global Global => _global ??= GetNode<Global>("/root/Global");
	private int _bakeQueue = 0;
	private Global _global;

	public override void _Ready()
	{
		Global.EventBus.FurniturePlaced += (a, b) =>
		{
			_bakeQueue++;
		};
		Global.EventBus.FurnitureDemolished += (a) =>
		{
			_bakeQueue++;
		};
		Global.EventBus.BookStackUpdate += () =>
		{
			_bakeQueue++;
		};
		BakeFinished += () =>
		{
			_bakeQueue--;
		};
		_bakeQueue++;
		BakeNavigationPolygon(onThread: true);
	}

	public override void _PhysicsProcess(double delta)
	{
		// Three quick events need three finished bakes before the counter reaches zero.
		if (_bakeQueue != 0 && !IsBaking())
		{
			BakeNavigationPolygon(onThread: true);
		}
	}
}
