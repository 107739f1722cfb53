using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Melrilia;

/// <summary>
/// A small window that holds the user's speaker notes: a text box to type in, which a deep link
/// carrying notes fills.
/// </summary>
public sealed class SpeakerNotesWindow : Window
{
    private readonly TextBox _notesBox;

    public SpeakerNotesWindow()
    {
        Title = "Speaker notes";

        _notesBox = new TextBox
        {
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            PlaceholderText = "Type your notes here",
        };
        ScrollViewer.SetVerticalScrollBarVisibility(_notesBox, ScrollBarVisibility.Auto);

        Content = new Grid
        {
            Padding = new Thickness(12),
            Children = { _notesBox },
        };
    }

    /// <summary>Replaces whatever is in the box, typed or earlier notes, with these notes.</summary>
    public void ReplaceNotes(string notes) => _notesBox.Text = notes;
}
