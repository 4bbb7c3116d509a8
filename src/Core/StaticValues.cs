/*
 * Shared constants: save paths, store app ids, book counts per genre, chapter cost, version and
 * the two demo genres. IsDemo is the only mutable member, and CurrentAppId reads it on every
 * access.
 */
using Godot;

public static class StaticValues
{
    public static bool IsDemo = false;

    public static string DeviceSaveLocation => "user://DeviceSettings.json";
    public static string GetSaveLocation(string file)
    {
        return $"{SaveFolder}/{file}";
    }

    public static string SaveFolder => "user://GameSaves";
    public static uint CurrentAppId => IsDemo ? DemoAppId : MainGameAppId;

    public static uint MainGameAppId => 0;
    public static uint DemoAppId => 0;

    public static int BooksInGenre => 20;
    public static int BooksInDemoGenre => 10;

    public static int ChapterInspirationCost => 50;

    public static string VersionNumber => "1.1.2";

    public static Book.Genre DemoGenreOne => Book.Genre.Romance;
    public static Book.Genre DemoGenreTwo => Book.Genre.Fantasy;
}
