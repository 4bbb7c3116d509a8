using Godot;
using System.Linq;

public partial class GameSaveSelection : PanelContainer
{
    [Signal]
    public delegate void OnClosedEventHandler();

    [Signal]
    public delegate void SaveSelectedEventHandler(string file, bool isNewGame);

    [Export] private Control _buttonsParent;
    [Export] private Button _startNewGameButton;
    [Export] private Button _returnButton;
    [Export] private Verification _verification;

    public override void _Ready()
    {
        Visible = false;
        _returnButton.ButtonDown += CloseContext;
        _startNewGameButton.ButtonDown += StartNewGame;
    }

    /// <summary>
    /// Tells the loader to start a new game.
    /// </summary> 
    public void StartNewGame()
    {
        EmitSignal(SignalName.SaveSelected, string.Empty, true);
    }

    /// <summary>
    /// Gets the next save name that is available.
    /// </summary>
    /// <param name="item">The save to get the next name for.</param>
    /// <returns>The new file/save name.</returns>
    private string GetNextSaveName(string item)
    {
        var fileNameWithoutJson = item.Replace(".json", "");

        using var da = DirAccess.Open(StaticValues.SaveFolder);
        var saveFiles = da.GetFiles().Where(x => x.Contains(fileNameWithoutJson));

        var lastSave = saveFiles.OrderBy(x => x.Length).ThenBy(x => x).LastOrDefault();

        var startSuffix = 1;

        if (lastSave != null)
        {
            var number = lastSave.Replace(fileNameWithoutJson, "").Replace(".json", "");
            startSuffix = (string.IsNullOrWhiteSpace(number) ? 0 : number.ToInt()) + 1;
        }

        return $"{fileNameWithoutJson}{startSuffix}.json";
    }

    /// <summary>
    /// Closes this context which is start new game and load game.
    /// </summary>
    public void CloseContext()
    {
        Visible = false;
        EmitSignal(SignalName.OnClosed);
    }

    /// <summary>
    /// Opens the save selection context.
    /// </summary>
    public void Open()
    {
        //remove all old buttons
        foreach (var child in _buttonsParent.GetChildren(false))
        {
            child.QueueFree();
        }

        DirAccess.MakeDirRecursiveAbsolute(StaticValues.SaveFolder);
        using var da = DirAccess.Open(StaticValues.SaveFolder);
        var saves = da.GetFiles();
        Button firstSaveButton = null;
        foreach (var item in saves)
        {
            if (item.Contains("steam_autocloud.vdf"))
            {
                continue;
            }
            var parent = new HBoxContainer();
            //Create the load game button
            var saveButton = new Button
            {
                Text = item.Replace(".json", ""),
                SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            };
            parent.AddChild(saveButton);
            saveButton.ButtonDown += () =>
            {
                EmitSignal(SignalName.SaveSelected, item, false);
            };

            if (firstSaveButton is null)
            {
                firstSaveButton = saveButton;
            }

            //Create the delete button
            var deleteButton = new Button
            {
                ThemeTypeVariation = "DeleteButton",
                CustomMinimumSize = new Vector2(32, 32),
                SizeFlagsHorizontal = Control.SizeFlags.ShrinkCenter,
                SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
            };
            parent.AddChild(deleteButton);
            deleteButton.ButtonDown += () =>
            {
                Delete(item, parent, deleteButton);
            };

            //Create the clone button
            var cloneButton = new Button
            {
                Text = "Clone",
            };
            parent.AddChild(cloneButton);
            cloneButton.ButtonDown += () =>
            {
                Clone(item);
            };

            _buttonsParent.AddChild(parent);
        }

        _startNewGameButton.GrabFocus();
        firstSaveButton?.GrabFocus();
        Visible = true;
    }


    /// <summary>
    /// Clones a new save from a given item.
    /// </summary>
    /// <param name="item">Save to clone.</param>
    private void Clone(string item)
    {
        var file = FileAccess.Open(StaticValues.GetSaveLocation(GetNextSaveName(item)), FileAccess.ModeFlags.Write);
        file.StoreString(GetSaveJson(item));
        file.Close();
        Open();
    }

    /// <summary>
    /// Gets the json of a given save.
    /// </summary>
    /// <param name="file">Save file name.</param>
    /// <returns>The save's json.</returns>
    private string GetSaveJson(string file)
    {
        var saveFile = FileAccess.Open(StaticValues.GetSaveLocation(file), FileAccess.ModeFlags.Read);
        var saveJson = saveFile.GetAsText();
        saveFile.Close();
        return saveJson;
    }

    /// <summary>
    /// Deletes a save.
    /// </summary>
    /// <param name="item">File to delete.</param>
    /// <param name="buttonParent">The parent control that holds the buttons.</param>
    /// <param name="deleteButton">The delete button</param>
    private async void Delete(string item, Control buttonParent, Button deleteButton)
    {
        Visible = false;
        _verification.Open();
        var result = await ToSignal(_verification, Verification.SignalName.ChoiceMade);
        Visible = true;

        if (result[0].AsBool())
        {
            var deleteResult = DirAccess.RemoveAbsolute(StaticValues.GetSaveLocation(item));
            GD.Print(deleteResult);
            buttonParent.QueueFree();
            _startNewGameButton.GrabFocus();
        }
        else
        {
            deleteButton.GrabFocus();
        }

    }
}
