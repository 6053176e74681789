using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Provenance.Wpf.Controls;
using Provenance.Wpf.ViewModels.Settings;

namespace Provenance.Wpf.Views.Settings;

/// <summary>
/// The Settings window: a grouped tab list and the selected tab's page.
/// A page is created the first time its tab is shown and kept afterwards,
/// so edits and the page's own state survive switching tabs.
/// </summary>
public partial class SettingsWindow : AppWindow
{
    // The pages already created, one per shown tab (cleared when the data
    // context changes so a new view model's pages start fresh).
    private readonly Dictionary<SettingsTab, FrameworkElement> _pages = new();

    public SettingsWindow()
    {
        this.InitializeComponent();

        // The tab list shows the pages grouped by their Group.
        var pages = new ListCollectionView(SettingsPages.All.ToList());
        pages.GroupDescriptions.Add(new PropertyGroupDescription("Group"));
        this.Tabs.ItemsSource = pages;

        // Selecting a tab (at startup or by the user) shows its page.
        this.Tabs.SelectedIndex = 0;
        // This is subscribed after row 0 is selected, so that selection shows nothing yet. The
        // first page appears on Loaded, and ShowPage does nothing without a SettingsViewModel.
        this.Tabs.SelectionChanged += (_, _) => this.ShowPage(this.SelectedTab);
        this.Loaded += (_, _) => this.ShowPage(this.SelectedTab);

        // Run the view model's activation check when the window gains focus.
        this.Activated += (_, _) =>
        {
            // Activated can fire before Loaded; the check runs only once the window is loaded.
            if (this.IsLoaded)
                (this.DataContext as SettingsViewModel)?.WindowActivated();
        };

        // Unsaved Game edits ask before closing.
        this.Closing += this.OnClosing;

        this.DataContextChanged += this.OnDataContextChanged;
    }

    /// The tab of the page on screen (the selected list row).
    private SettingsTab SelectedTab
        => this.Tabs.SelectedItem is SettingsPage page ? page.Tab : SettingsTab.General;

    /// The page currently shown in the page frame.
    internal FrameworkElement? CurrentPage => this.PageHost.Content as FrameworkElement;

    /// Select the tab's row in the list.
    internal void SelectTab(SettingsTab tab)
        => this.Tabs.SelectedItem = SettingsPages.All.First(p => p.Tab == tab);

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.OldValue is SettingsViewModel oldViewModel)
        {
            // The old view model is detached so it can no longer close this window or clear its
            // switcher.
            oldViewModel.Hooks.PropertyChanged -= this.OnHooksChanged;
            oldViewModel.Hooks.CloseRequested -= this.Close;
        }

        // Rebuild the cached pages against the new view model.
        this._pages.Clear();

        if (e.NewValue is SettingsViewModel viewModel)
        {
            viewModel.Hooks.PropertyChanged += this.OnHooksChanged;
            viewModel.Hooks.CloseRequested += this.Close;
        }

        // Before load, the Loaded handler shows the page instead.
        if (this.IsLoaded)
            this.ShowPage(this.SelectedTab);
    }

    // When the switcher's profiles change, clear the switcher's current
    // selection on the control itself.
    private void OnHooksChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == "SwitcherProfiles")
            this.ProfileSwitcher.SetCurrentValue(ComboBox.SelectedItemProperty, null);
    }

    private void OnClosing(object? sender, CancelEventArgs e)
    {
        // When the owner is closing, no confirmation is asked.
        if (this.OwnerClosing)
            return;

        // Only unsaved Game edits prompt; a null Game counts as nothing to save.
        if (this.DataContext is not SettingsViewModel viewModel || viewModel.Game?.HasUnsavedChanges != true)
            return;

        if (!viewModel.ConfirmClose())
            e.Cancel = true;
    }

    /// Show the page for the tab - creating and caching it on first use.
    private void ShowPage(SettingsTab tab)
    {
        if (this.DataContext is not SettingsViewModel viewModel)
            return;

        // The view model is told of the tab before its page is created or reused.
        viewModel.ShowTab(tab);

        // First throws if a tab has no entry in SettingsPages.All.
        if (!this._pages.TryGetValue(tab, out var page))
            this._pages[tab] = page = SettingsPages.All.First(p => p.Tab == tab).Create(viewModel);

        this.PageHost.Content = page;
    }
}
