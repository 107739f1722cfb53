/*
 * Mutable pair of a numeric display id and a serial-number string.
 */
namespace Melrilia.Core.Services;

public sealed class DisplayPreferenceEntry
{
    public ulong Id { get; set; }

    public string SerialNumber { get; set; }
}
