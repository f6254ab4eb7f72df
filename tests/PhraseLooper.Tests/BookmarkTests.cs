/*
 * Bookmarks kept per video, gone to and deleted through BookmarkListForm's list.
 */
using System.Windows.Forms;

namespace PhraseLooper.Tests;

public class BookmarkTests
{
    [Fact]
    public void TheDialogGoesToAndDeletesTheVideosBookmarks()
    {
        var state = new AppState();
        // BookmarksFor hands back the list stored in the state for this path, so entries added
        // here are the ones the dialog shows and the lookups below see.
        var list = MainForm.BookmarksFor(state, "/videos/a.mp4");
        list.Add(new BookmarkEntry { TimeSeconds = 3, PhraseStartSeconds = 2, PhraseEndSeconds = 4, Note = "first" });
        list.Add(new BookmarkEntry { TimeSeconds = 9, PhraseStartSeconds = 8, PhraseEndSeconds = 11 });

        using var dialog = new BookmarkListForm(list);
        dialog.Show();
        // The controls are found by type, so this relies on the dialog having exactly one ListBox
        // and one FlowLayoutPanel, with buttons keyed by their text.
        var rows = dialog.Controls.OfType<ListBox>().Single();
        var buttons = dialog.Controls.OfType<FlowLayoutPanel>().Single().Controls.OfType<Button>().ToDictionary(b => b.Text);
        // Each row is the time, then the phrase range in brackets, all to two decimals, then two
        // spaces and the note; with no note the row ends at the bracket.
        Assert.Equal(new object[] { "3.00s (2.00s - 4.00s)  first", "9.00s (8.00s - 11.00s)" }, rows.Items.Cast<object>());

        rows.SelectedIndex = 0;
        buttons["Delete"].PerformClick();
        Assert.True(dialog.Deleted);
        // Delete removes the entry from the state's own list, not from a copy.
        Assert.Equal(9.0, Assert.Single(MainForm.BookmarksFor(state, "/videos/a.mp4")).TimeSeconds);

        rows.SelectedIndex = 0;
        buttons["Go"].PerformClick();
        Assert.Equal(DialogResult.OK, dialog.DialogResult);
        // After the delete, index 0 is the former 9 s entry, and Go returns that same object.
        Assert.Same(list[0], dialog.SelectedBookmark);
        Assert.Empty(MainForm.BookmarksFor(state, "/videos/b.mp4"));
    }
}
