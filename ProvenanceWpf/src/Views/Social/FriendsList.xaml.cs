using Provenance.Wpf.Controls;
using Provenance.Wpf.ViewModels.Social;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Collections.Specialized;

namespace Provenance.Wpf.Views.Social;

/// <summary>
/// The friends listing, on its own, so more than one host can show it,
/// context menu and all. Whether the selection is the list's own is
/// <see cref="OwnSelection"/>.
/// </summary>
public partial class FriendsList
{
    // The friend kept from before the rows rebuilt, and whether putting it
    // back is underway (below).
    private FriendItem? _kept;
    /// <summary>
    /// Set while a put-back is queued, so further row changes in the same rebuild queue no second
    /// one.
    /// </summary>
    private bool _reselecting;

    public FriendsList()
    {
        InitializeComponent();
        ((INotifyCollectionChanged)List.Items).CollectionChanged += OnRowsChanged;
        List.SelectionChanged += OnSelectionChanged;

        // Clicking the friend that is already selected does not change the
        // selection, so the conversation would never open. Checked on the
        // preview so the ListBox's own handling does not eat it first.
        List.PreviewMouseLeftButtonUp += OnRowClicked;
    }

    /// <summary>
    /// Whether the selection is this list's own: once set, the host's binding
    /// on the selected item is cleared, so the host never moves it.
    /// </summary>
    public static readonly DependencyProperty OwnSelectionProperty =
        DependencyProperty.Register(nameof(OwnSelection), typeof(bool), typeof(FriendsList),
            new PropertyMetadata(false, (d, e) =>
            {
                // Only a change to true acts; setting it back to false does not restore the
                // cleared binding.
                if ((bool)e.NewValue)
                    System.Windows.Data.BindingOperations.ClearBinding(
                        ((FriendsList)d).List, Selector.SelectedItemProperty);
            }));

    public bool OwnSelection
    {
        get => (bool)GetValue(OwnSelectionProperty);
        set => SetValue(OwnSelectionProperty, value);
    }

    /// <summary>Raised when a friend is opened: double click, Enter or the menu's chat entry.</summary>
    public event Action<FriendItem>? FriendActivated;

    /// <summary>The shared model; null while the data context is something else.</summary>
    private SocialViewModel? Vm => DataContext as SocialViewModel;

    private void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // A friend picked is kept for the put-back. A selection cleared while its row is still
        // listed was cleared by the user, so nothing is kept; a rebuild takes the row out first.
        if (List.SelectedItem is FriendItem picked) _kept = picked;
        else if (e.RemovedItems.OfType<FriendItem>().Any(List.Items.Contains)) _kept = null;
    }

    private void OnRowsChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
        // A refresh rebuilds the rows, and a rebuild drops the selection with
        // the rows that held it, which would close an open chat. The friend
        // kept from before the rebuild is put back, one pass after the
        // rebuild rather than during it.
        if (!OwnSelection || _reselecting || List.SelectedItem != null || _kept is null)
            return;

        _reselecting = true;
        // DataBind priority lets the rebuild finish before the selection is set.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.DataBind, () =>
        {
            _reselecting = false;
            // A selection made in the meantime, by the user or a binding, is left alone.
            if (List.SelectedItem is not null || _kept is not { } was) return;

            // Found with Is rather than by reference, since the rows after a rebuild can be new
            // instances. When no row matches, the kept friend is dropped and later rebuilds try
            // nothing.
            _kept = List.Items.OfType<FriendItem>().FirstOrDefault(f => f.Is(was));
            if (_kept != null) List.SelectedItem = _kept;
        });
    }

    /// <summary>
    /// A click on a row, while the selection is the host's: the model decides
    /// whether it opens the conversation.
    /// </summary>
    private void OnRowClicked(object sender, MouseButtonEventArgs e)
    {
        // Applies only while the host owns the selection and a model is attached.
        if (OwnSelection || Vm is not { } vm) return;

        // ContainerFromElement walks up from the clicked element to its row, so clicks on empty
        // space or the scroll bar find none.
        if (ItemsControl.ContainerFromElement(List, e.OriginalSource as DependencyObject) is ListBoxItem { DataContext: FriendItem hit }
            && vm.PoppedFor(hit) is not null)
            vm.OpenConversation(hit);
    }

    /// <summary>A Double Click opens a chat.</summary>
    private void OnDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (ItemsControl.ContainerFromElement(List, e.OriginalSource as DependencyObject) is ListBoxItem { DataContext: FriendItem hit }) Activate(hit);
    }

    /// <summary>
    /// Enter opens a chat too. Handled, so the ListBox's own Enter handling
    /// never also tries something else.
    /// </summary>
    private void OnListKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;

        e.Handled = true;
        if (List.SelectedItem is FriendItem friend) Activate(friend);
    }

    /// <summary>The one action double click and Enter share.</summary>
    internal void Activate(FriendItem f) => FriendActivated?.Invoke(f);

    /// <summary>
    /// The row's own menu, filled for the friend under the pointer; a click
    /// that hit no friend shows none.
    /// </summary>
    private void OnContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        if (ItemsControl.ContainerFromElement(List, e.OriginalSource as DependencyObject) is not ListBoxItem { DataContext: FriendItem f }
            || Vm is null)
        {
            // Handled cancels the opening, so a menu filled for an earlier friend never shows.
            e.Handled = true;
            return;
        }

        // Created once and reused; FillMenu refills it on every opening.
        var menu = List.ContextMenu ?? (List.ContextMenu = new ContextMenu());
        FillMenu(menu, f);
    }

    /// <summary>Fills a menu with the actions for one friend.</summary>
    public void FillMenu(ContextMenu menu, FriendItem f)
    {
        // Does nothing while no model is attached.
        if (Vm is { } vm) Controls.Behaviours.Menus.Fill(menu, vm.FriendMenu(f, OpenConversation));
    }

    /// <summary>The menu's chat entry.</summary>
    internal void OpenConversation(FriendItem f) => FriendActivated?.Invoke(f);

    /// <summary>The add button.</summary>
    private void OnAddFriend(object sender, RoutedEventArgs e)
    {
        if (Vm is { } vm) SvgIcon.OpenWhile(sender, () => vm.AddFriend());
    }
}
