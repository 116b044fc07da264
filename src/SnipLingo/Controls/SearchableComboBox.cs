using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace SnipLingo.Controls;

/// <summary>
/// A ComboBox the user can type into to filter the list by each item's DisplayMemberPath text.
/// Typing only filters: no SelectionChanged is raised until a choice is committed by Enter, a pick
/// from the list or leaving the box, and a commit always selects a real item (the picked one, else
/// the first one left by the filter, else the one chosen before). Escape puts the earlier choice
/// and its text back.
/// </summary>
internal sealed class SearchableComboBox : ComboBox
{
    private object? _committedItem;
    private bool _editing;
    private bool _updatingText;

    public SearchableComboBox()
    {
        IsEditable = true;
        IsTextSearchEnabled = false;
        StaysOpenOnEdit = true;
        AddHandler(TextBoxBase.TextChangedEvent, new TextChangedEventHandler(OnEditTextChanged));
    }

    protected override void OnSelectionChanged(SelectionChangedEventArgs e)
    {
        // Typed text names no item, so the base box drops its selection; that is no choice, and
        // skipping the base keeps the typed text in place.
        if (SelectedItem is null && IsKeyboardFocusWithin)
            return;
        // Coming back to the item held before typing is no change: the base still shows its text,
        // but the event, already handled, reaches no handler.
        if (_editing && Equals(SelectedItem, _committedItem))
            e.Handled = true;
        _updatingText = true;
        try
        {
            base.OnSelectionChanged(e);
        }
        finally
        {
            _updatingText = false;
        }
        _committedItem = SelectedItem;
    }

    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        if (_editing && e.Key == Key.Escape)
        {
            Commit(_committedItem);
            e.Handled = true;
            return;
        }

        base.OnPreviewKeyDown(e);
        if (_editing && e.Key == Key.Enter)
        {
            Commit(PickedItem());
            e.Handled = true;
        }
    }

    protected override void OnDropDownClosed(EventArgs e)
    {
        base.OnDropDownClosed(e);
        // Closing the list with an item picked ends the typing; closing it with none keeps it going.
        if (SelectedItem is not null)
            Commit(SelectedItem);
    }

    protected override void OnIsKeyboardFocusWithinChanged(DependencyPropertyChangedEventArgs e)
    {
        base.OnIsKeyboardFocusWithinChanged(e);
        if (!IsKeyboardFocusWithin)
            Commit(PickedItem());
    }

    protected override void OnPreviewMouseWheel(MouseWheelEventArgs e)
    {
        // As the app-wide ComboBox style does: the wheel never changes a closed box's choice.
        if (!IsDropDownOpen)
        {
            e.Handled = true;
            return;
        }

        base.OnPreviewMouseWheel(e);
    }

    private void OnEditTextChanged(object sender, TextChangedEventArgs e)
    {
        // Only the user's own typing filters; text the box writes for a selection does not.
        if (_updatingText || !IsKeyboardFocusWithin || e.OriginalSource is not TextBox textBox)
            return;

        _editing = true;
        var text = textBox.Text.Trim();
        Items.Filter = text.Length == 0
            ? null
            : item => DisplayText(item).Contains(text, StringComparison.CurrentCultureIgnoreCase);
        if (!IsDropDownOpen)
        {
            // Opening selects all of the text, which the next key would replace; keep the caret.
            var caret = textBox.CaretIndex;
            IsDropDownOpen = true;
            textBox.Select(caret, 0);
        }
    }

    private object? PickedItem() =>
        SelectedItem ?? (Items.Filter is not null && Items.Count > 0 ? Items[0] : _committedItem);

    private void Commit(object? item)
    {
        if (!_editing)
            return;

        Items.Filter = null;
        SelectedItem = item;
        _editing = false;
        IsDropDownOpen = false;
    }

    private string DisplayText(object item) =>
        (string.IsNullOrEmpty(DisplayMemberPath) ? item : item.GetType().GetProperty(DisplayMemberPath)?.GetValue(item))
        ?.ToString() ?? string.Empty;
}
