/*
 * A setting held as a key and value, both strings.
 */
namespace LedPlayer.Domain;

public class UiSetting
{
    public string Key { get; set; } = "";
    public string Value { get; set; } = "";
}
