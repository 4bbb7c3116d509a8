/// <summary>
/// Five kinds of character appearance part: accessory, body, eyes, hair style and outfit.
/// </summary>
public enum PartType
{
	Accessory,
	Body,
	Eyes,
	HairStyle,
	Outfit
}
