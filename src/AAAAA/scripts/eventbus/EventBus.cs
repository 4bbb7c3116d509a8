/*
 * Declares the Godot signals that nodes connect to and emit through a reference to this node, so
 * senders and listeners never reference each other directly. The code holds no state or logic,
 * only signal signatures.
 */
using Godot;
using Godot.Collections;

public partial class EventBus : Node2D
{
	/// <summary>
	/// Godot's source generator names each signal after its delegate without the EventHandler
	/// suffix, so this one is emitted and connected as OrderPlaced. Payloads must be
	/// Variant-compatible types, which is why the book list is a Godot Array rather than a .NET
	/// collection.
	/// </summary>
	[Signal] public delegate void OrderPlacedEventHandler(Array<BookResource> books);
	[Signal] public delegate void UpdateBackgroundEffectEventHandler(int genre);
	[Signal] public delegate void FurniturePlacedEventHandler(Furniture furniture, bool onLevelLoad = false);
	[Signal] public delegate void FurnitureDemolishedEventHandler(Furniture furniture);
    [Signal] public delegate void FurnitureMovedEventHandler(Furniture furniture);
	/// <summary>
	/// Carries no payload, so listeners must read the current book stack state themselves.
	/// </summary>
	[Signal] public delegate void BookStackUpdateEventHandler();
	[Signal] public delegate void AccountBalanceChangedEventHandler(bool isIncreased, bool isLoad);
	[Signal] public delegate void FireNotificationEventHandler(string text);
	[Signal] public delegate void OpenShopEventHandler();
    [Signal] public delegate void CloseShopEventHandler();
	[Signal] public delegate void BookSoldEventHandler(BookResource book, int price);
	[Signal] public delegate void UiIsFreeEventHandler();
	[Signal] public delegate void EndOfDayStefanCueEventHandler();
	[Signal] public delegate void UnlockWorkstationEventHandler();
	[Signal] public delegate void FoundFirstLetterEventHandler();
	[Signal] public delegate void CustomerFollowStartedEventHandler();
	[Signal] public delegate void CustomerFollowStoppedEventHandler();
	/// <summary>
	/// Pairs with HideProximitySensor, which carries no book.
	/// </summary>
	[Signal] public delegate void ShowProximitySensorEventHandler(BookResource wantedBook);
	[Signal] public delegate void HideProximitySensorEventHandler();
	[Signal] public delegate void GameSavingStartedEventHandler();
	[Signal] public delegate void LeftShopExpansionUnlockedEventHandler();
	[Signal] public delegate void RightShopExpansionUnlockedEventHandler();
	[Signal] public delegate void UnlockSelfCheckoutEventHandler();
	[Signal] public delegate void UnlockVoombaEventHandler();
	[Signal] public delegate void UnlockDirectionSignEventHandler();
	[Signal] public delegate void UnlockStorageEventHandler();
}
