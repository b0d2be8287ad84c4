// Part of the antivirus popup stand-in: the settings the game passes to the popup as Base64 JSON.
/// <summary>
/// Only what the popup stand-in reads of the game's popup settings.
/// </summary>
public class PopupData
{
    public string guid;
    public int timeLeft;
}
