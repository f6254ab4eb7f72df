/*
 * Shows a list of bookmarks and lets the user jump to one or delete entries. It edits the caller's
 * list in place, so deletions stay even when the dialog closes without a choice, and Deleted tells
 * the caller the list changed. A choice is reported through SelectedBookmark together with
 * DialogResult.OK. ListBox rows and list entries are kept aligned by index.
 */
namespace PhraseLooper;

public sealed class BookmarkListForm : Form
{
    private readonly ListBox _list;
    private readonly Button _btGo;
    private readonly Button _btDelete;
    private readonly Button _btClose;
    private readonly List<BookmarkEntry> _items;

    public BookmarkEntry? SelectedBookmark { get; private set; }
    public bool Deleted { get; private set; }

    public BookmarkListForm(List<BookmarkEntry> items)
    {
        // The caller's list is held by reference, not copied.
        _items = items;

        Text = "Bookmarks";
        Width = 680;
        Height = 420;
        StartPosition = FormStartPosition.CenterParent;

        _list = new ListBox
        {
            Dock = DockStyle.Fill,
            HorizontalScrollbar = true
        };

        // Row i shows _items[i]; GoSelected and DeleteSelected rely on this index match.
        foreach (var item in _items)
            _list.Items.Add(item.ToDisplayText());

        _list.DoubleClick += (_, _) => GoSelected();

        var panel = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            Height = 46,
            Padding = new Padding(8),
            FlowDirection = FlowDirection.RightToLeft
        };

        _btClose = new Button { Text = "Close", Width = 90 };
        _btGo = new Button { Text = "Go", Width = 90 };
        _btDelete = new Button { Text = "Delete", Width = 90 };

        _btClose.Click += (_, _) => Close();
        _btGo.Click += (_, _) => GoSelected();
        _btDelete.Click += (_, _) => DeleteSelected();

        // Because the flow runs right to left, the first-added Close sits at the far right, then
        // Go, then Delete.
        panel.Controls.Add(_btClose);
        panel.Controls.Add(_btGo);
        panel.Controls.Add(_btDelete);

        Controls.Add(_list);
        Controls.Add(panel);
    }

    private void GoSelected()
    {
        if (_list.SelectedIndex < 0 || _list.SelectedIndex >= _items.Count)
            return;

        SelectedBookmark = _items[_list.SelectedIndex];
        DialogResult = DialogResult.OK;
        Close();
    }

    private void DeleteSelected()
    {
        if (_list.SelectedIndex < 0 || _list.SelectedIndex >= _items.Count)
            return;

        int index = _list.SelectedIndex;
        // Removing at the same index from both collections keeps rows and entries aligned.
        _items.RemoveAt(index);
        _list.Items.RemoveAt(index);
        Deleted = true;
    }
}
