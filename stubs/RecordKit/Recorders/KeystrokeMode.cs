// Stand-in for RecordKit's keystroke overlay modes; the names are the settings panel's tags.
namespace RecordKit.Recorders.Input;

public enum KeystrokeMode
{
    Off,
    Shortcuts,
    All,
}
