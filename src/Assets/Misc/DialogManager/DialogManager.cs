/*
 * Runs one conversation at a time through the single instance stored in _Ready. Each static entry
 * point builds speaker lines with Say and calls Start on that instance. Start waits until
 * UiStateManager reports no open UI, fills the conversation state, registers as the dialog and
 * shows the first line. Continue moves line by line, and the last line of a question shows the two
 * answer buttons instead. Finish clears the state, hides the panel, releases the UI and only then
 * runs the callback with the answer.
 */
using System;
using System.Collections.Generic;
using Godot;

/// <summary>
/// Shows the conversations of the tutorial, Stefan, the scripted characters and the customers.
/// One instance lives in the level's interface; the static calls go to it.
/// </summary>
public partial class DialogManager : BControl, IUiContext
{
    [Export] private Label _nameLabel;
    [Export] private Label _textLabel;
    [Export] private TextureRect _skin;
    [Export] private TextureRect _hairstyle;
    [Export] private TextureRect _eyes;
    [Export] private TextureRect _accessory;
    [Export] private Button _continueButton;
    [Export] private Button _acceptButton;
    [Export] private Button _declineButton;

    /// <summary>
    /// Set in _Ready; every static method dereferences it, so calling one before this node is ready
    /// throws a NullReferenceException.
    /// </summary>
    private static DialogManager _instance;

    private record Line(BCharacterBody2D Speaker, string Text);

    /// <summary>
    /// Null while no conversation runs; Finish relies on that to ignore repeated calls.
    /// </summary>
    private List<Line> _lines;
    private int _currentLine;
    private bool _isQuestion;
    private Action<bool> _onFinished;

    /// <summary>
    /// Keys without an entry fall back to a generic greeting in OpenStefanDialog.
    /// </summary>
    private static readonly Dictionary<Stefan.StefanDialogKey, string[]> StefanLines = new()
    {
        { Stefan.StefanDialogKey.One, new[] { "The shop is looking lovely!", "Customers pay more for a shelf of one genre." } },
        { Stefan.StefanDialogKey.Two, new[] { "Sell every book of a genre to complete it.", "A completed genre can colour the whole shop." } },
        { Stefan.StefanDialogKey.Three, new[] { "Talk to people in the street.", "A friendly word brings them to the shop." } },
        { Stefan.StefanDialogKey.Four, new[] { "New books come out at the end of each day.", "Keep an eye on the releases." } },
        { Stefan.StefanDialogKey.Five, new[] { "Messy floors put customers off.", "Hold the clean button over the rubbish." } },
        { Stefan.StefanDialogKey.Six, new[] { "Upgrades can make the shop bigger.", "They can only be bought while the shop is closed." } },
        { Stefan.StefanDialogKey.Seven, new[] { "Have you tried writing a book yourself?", "Letters in the street bring inspiration." } },
        { Stefan.StefanDialogKey.Eight, new[] { "I am proud of you.", "This shop is the best in town." } },
    };

    /// <summary>
    /// Keyed by ScriptedNpc.DialogueNumber; any number without an entry gets the fallback line in
    /// StartChat.
    /// </summary>
    private static readonly Dictionary<int, string[]> ScriptedLines = new()
    {
        { 1, new[] { "Oh, a new bookshop!", "I love reading in the park." } },
        { 2, new[] { "I finished the book I bought here.", "What should I read next?" } },
        { 3, new[] { "The town feels livelier with your shop.", "Keep it up!" } },
        { 4, new[] { "I have to go now.", "See you soon!" } },
    };

    public override void _Ready()
    {
        _instance = this;
        Visible = false;
        _continueButton.ButtonDown += HandleContinue;
        _acceptButton.ButtonDown += () => Finish(true);
        _declineButton.ButtonDown += () => Finish(false);
    }

    private static Stefan Stefan => _instance.Global.Level.Stefan;

    private static Line[] Say(BCharacterBody2D speaker, params string[] texts)
    {
        // Every text becomes one line with the same speaker; callers pass at least one text, since
        // ShowLine reads the first line.
        return Array.ConvertAll(texts, text => new Line(speaker, text));
    }

    private async void Start(IEnumerable<Line> lines, Action<bool> onFinished, string acceptAnswer = null, string declineAnswer = null)
    {
        // The state is rechecked after each UiIsFree signal, so the conversation starts only when
        // the state is None at the moment this call resumes.
        while (UiStateManager.CurrentState != UiStateManager.State.None)
        {
            await ToSignal(Global.EventBus, EventBus.SignalName.UiIsFree);
        }

        _lines = new List<Line>(lines);
        _currentLine = 0;
        _onFinished = onFinished;
        // Only an accept answer makes a question; a decline answer alone leaves a plain
        // conversation.
        _isQuestion = acceptAnswer != null;
        _acceptButton.Text = acceptAnswer ?? string.Empty;
        _declineButton.Text = declineAnswer ?? string.Empty;
        Visible = true;
        UiStateManager.OpenDialog(this);
        ShowLine();
    }

    private void ShowLine()
    {
        var line = _lines[_currentLine];
        var portrait = line.Speaker.Portrait;
        _nameLabel.Text = line.Speaker.CharacterName;
        _textLabel.Text = line.Text;
        // A null portrait, or one built from a single texture, leaves these rects with null
        // textures, so they draw nothing.
        _skin.Texture = portrait?.Skin;
        _hairstyle.Texture = portrait?.Hairstyle;
        _eyes.Texture = portrait?.Eyes;
        _accessory.Texture = portrait?.Accessory;

        // Only the last line of a question asks. AskForBook has one line, so its answer buttons
        // show at once, while a three-line tutorial shows Continue on all three lines.
        var isAsking = _isQuestion && _currentLine == _lines.Count - 1;
        _continueButton.Visible = !isAsking;
        _acceptButton.Visible = isAsking;
        _declineButton.Visible = isAsking;
        (isAsking ? _acceptButton : _continueButton).GrabFocus();
    }

    private void HandleContinue()
    {
        _currentLine++;
        // With three lines, the third Continue raises the index to 3, which is past the end, so
        // the conversation finishes as accepted.
        if (_currentLine < _lines.Count)
        {
            ShowLine();
            return;
        }

        Finish(true);
    }

    private void Finish(bool isAccepted)
    {
        // Guards against a second Finish, for example CloseContext after a button has already
        // ended the conversation.
        if (_lines == null)
        {
            return;
        }

        // The state is cleared before the callback runs, so a callback that starts another
        // conversation keeps the state it sets.
        var onFinished = _onFinished;
        _lines = null;
        _onFinished = null;
        Visible = false;
        UiStateManager.FinishedConversation();
        onFinished?.Invoke(isAccepted);
    }

    public void CloseContext()
    {
        // Closing from outside counts as accepting a plain conversation and declining a question,
        // so a customer asking for a book then leaves.
        Finish(!_isQuestion);
    }

    #region Tutorial
    public static async void OpenStepOneTutorial(Player player)
    {
        await Stefan.AppearNearPlayer();
        _instance.Start(Say(Stefan,
                "Welcome to your very own bookshop!",
                "I am Stefan. I will help you get started.",
                "Open the build menu and place a cash register."),
            _ =>
            {
                // Each tutorial callback ignores the answer and records the step just shown with
                // SetNextTutorial; the sixth step records Finished.
                Stefan.ShowBuildMenu();
                Stefan.SetNextTutorial(Stefan.Tutorial.StepOne);
            });
    }

    public static void OpenStepTwoTutorial()
    {
        _instance.Start(Say(Stefan, "Well done!", "Now place a shelf for your books."),
            _ => Stefan.SetNextTutorial(Stefan.Tutorial.StepTwo));
    }

    public static void OpenStepThreeTutorial()
    {
        _instance.Start(Say(Stefan, "Lovely shelf!", "Order some books at the cash register."),
            _ => Stefan.SetNextTutorial(Stefan.Tutorial.StepThree));
    }

    public static void OpenStepFourTutorial()
    {
        _instance.Start(Say(Stefan,
                "The postman leaves your order outside.",
                "Carry the books in and fill a shelf.",
                "Then hold at the cash register to open the shop."),
            _ => Stefan.SetNextTutorial(Stefan.Tutorial.StepFour));
    }

    public static void OpenStepFiveTutorial()
    {
        _instance.Start(Say(Stefan, "Your first sale! Congratulations!", "Keep the shelves full and the customers will come."),
            _ => Stefan.SetNextTutorial(Stefan.Tutorial.StepFive));
    }

    public static void OpenStepSixTutorial()
    {
        _instance.Start(Say(Stefan,
                "What a first day!",
                "The genre overview shows how much of each genre you have sold.",
                "Upgrades for the shop can be bought while it is closed."),
            _ =>
            {
                Stefan.ShowGenreOverviewMenu();
                Stefan.SetNextTutorial(Stefan.Tutorial.Finished);
            });
    }
    #endregion

    #region Stefan
    public static void OpenStefanDialog(Stefan stefan, Stefan.StefanDialogKey key)
    {
        var lines = StefanLines.TryGetValue(key, out var texts) ? texts : new[] { "Good to see you again." };
        // Uses the stefan passed in, not the level's Stefan property, for both the speaker and the
        // callback.
        _instance.Start(Say(stefan, lines), _ => stefan.FinishDialog());
    }

    public static void OpenWorkstationDialog()
    {
        // A null callback is allowed; Finish invokes it with ?. so nothing runs afterwards.
        _instance.Start(Say(Stefan,
            "A workstation! Now you can write your own books.",
            "Each chapter costs inspiration.",
            "Publish a book and it can be ordered like any other."), null);
    }

    public static void OpenInspirationDialog()
    {
        _instance.Start(Say(Stefan,
            "You found a letter!",
            "Letters fill your inspiration meter.",
            "When it is full, you can write books at a workstation."), null);
    }
    #endregion

    #region Characters
    public static void StartChat(ScriptedNpc npc, Player player)
    {
        var lines = ScriptedLines.TryGetValue(npc.DialogueNumber, out var texts) ? texts : new[] { "Nice to see you again!" };
        _instance.Start(Say(npc, lines), _ => npc.FinishDialog());
    }

    public static void AdvertiseShop(Player player, RandomNpc npc)
    {
        // The player and the customer speak in one conversation, and each line shows its own
        // speaker's name and portrait.
        var lines = new List<Line>(Say(player, "Have you seen the bookshop? It is open now!"));
        lines.AddRange(Say(npc, "Oh, I will take a look!"));
        _instance.Start(lines, _ => npc.InitiateWalkToShopIntention());
    }

    public static void AskForBook(Player player, RandomNpc npc, BookResource book)
    {
        // Accepting makes the customer follow the player and shows the proximity sensor for the
        // book; declining, or closing the dialog, sends them out of the shop.
        _instance.Start(Say(npc, $"Hello! I am looking for \"{book.BookName}\" by {book.AuthorName}. Can you help me?"),
            isAccepted =>
            {
                if (isAccepted)
                {
                    npc.InitiatePlayerFollow();
                    _instance.Global.EventBus.EmitSignal(EventBus.SignalName.ShowProximitySensor, book);
                }
                else
                {
                    npc.InitiateLeaveShop();
                }
            }, "Follow me", "Sorry, no");
    }

    public static void StartChatWhenFollowingPlayer(Player player, RandomNpc npc)
    {
        // A null BookWanted leaves empty quotes, since null interpolates as an empty string.
        _instance.Start(Say(npc, $"Are we close to \"{npc.BookWanted?.BookName}\"?"),
            isAccepted =>
            {
                if (isAccepted)
                {
                    return;
                }

                // Giving up stops the following, hides the sensor and sends the customer out.
                player.StopNpcFollowing(npc);
                _instance.Global.EventBus.EmitSignal(EventBus.SignalName.HideProximitySensor);
                npc.InitiateLeaveShop();
            }, "Nearly there", "I can't find it");
    }
    #endregion
}
