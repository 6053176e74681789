using System.Collections.Specialized;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Provenance.Common.Social;
using Provenance.Wpf.Controls;
using Provenance.Wpf.ViewModels.Social;

namespace Provenance.Wpf.Views.Social;

/// <summary>The Find a friend window: find someone, then send them a request.</summary>
public partial class AddFriendDialog : AppWindow
{
	private readonly SocialViewModel _social;

	private SocialSearch Search => _social.Search;

	/// <param name="handleName">A name to look for: typed in, the Name search kind picked, and
	/// looked up as soon as the window has opened.</param>
	/// <param name="handleKey">Together with <paramref name="handleName"/>, the one it belongs
	/// to: that person is picked among the results.</param>
	public AddFriendDialog(SocialViewModel vm, string? handleName = null, string? handleKey = null)
	{
		InitializeComponent();
		_social = vm;
		DataContext = vm.Search;
		// Search lives on the view model and outlasts this window, so earlier results are cleared.
		Search.ClearResults();
		Loaded += (_, _) => NameBox.Focus();
		// Whatever search is still running at closing is finished with.
		Closed += (_, _) => Search.Cancel();

		if (handleName is not null)
		{
			// Any search still running is stopped before the kind and text are changed under it.
			Search.Cancel();
			Search.Kind = FriendSearchKind.Handle;
			NameBox.Text = handleName;
			// This Loaded handler runs after the focus one, because handlers run in the order they
			// were added.
			Loaded += (_, _) => Search.Run(NameBox.Text);

			// Where it's known which one they are, they're picked as soon as they turn up in
			// the results, unless a result has already been picked.
			if (!string.IsNullOrEmpty(handleKey))
			{
				NotifyCollectionChangedEventHandler pick = (_, _) =>
				{
					// Once anything is picked, by hand or here, later results leave it alone.
					if (Hits.SelectedItem is not null)
					{
						return;
					}

					var theirs = Search.Hits.FirstOrDefault(h => h.Key == handleKey);

					if (theirs is not null)
					{
						Hits.SelectedItem = theirs;
					}
				};

				Search.Hits.CollectionChanged += pick;
				// Search outlasts the window, so both handlers are taken off at closing to stop
				// them firing into a closed window.
				Closed += (_, _) => Search.Hits.CollectionChanged -= pick;
			}
		}

		Hits.SelectionChanged += (_, _) => UpdateSend();
		// Only a change of CanEdit affects Send.
		PropertyChangedEventHandler busy = (_, e) => { if (e.PropertyName == nameof(SocialViewModel.CanEdit)) UpdateSend(); };
		vm.PropertyChanged += busy;
		Closed += (_, _) => vm.PropertyChanged -= busy;

		// Double-clicking a result sends the request.
		Hits.MouseDoubleClick += (s, e) => { if (ItemsControl.ContainerFromElement(Hits, e.OriginalSource as DependencyObject) is ListBoxItem) OnSend(s, e); };
		// Sets Send's state for the start, when nothing is picked.
		UpdateSend();
	}

	public SocialViewModel Social => _social;

	/// <summary>Send is enabled while the account can be edited and the picked result can be
	/// sent a request.</summary>
	private void UpdateSend()
	{
		SendButton.IsEnabled = _social.CanEdit && Search.CanRequest(Hits.SelectedItem as SocialSearch.SearchHitItem);
	}

	private void OnSearch(object sender, RoutedEventArgs e)
	{
		Search.Run(NameBox.Text);
	}

	/// <summary>Switching the search kind puts the focus back in the box, with its text
	/// selected.</summary>
	private void OnKindPicked(object sender, RoutedEventArgs e)
	{
		// Checked can fire before the window has loaded. The focus is then left to the Loaded
		// handler.
		if (!IsLoaded)
		{
			return;
		}

		NameBox.Focus();
		NameBox.SelectAll();
	}

	private void OnNameKey(object sender, KeyEventArgs e)
	{
		if (e.Key != Key.Enter)
		{
			return;
		}

		// Marked handled so Enter does nothing more.
		e.Handled = true;
		Search.Run(NameBox.Text);
	}

	private void OnSend(object sender, RoutedEventArgs e)
	{
		var who = Hits.SelectedItem as SocialSearch.SearchHitItem;
		// A double-click reaches here without Send's enabled state being checked, so the request
		// is checked again.
		var problem = Search.RequestProblem(who);

		if (problem is not null)
		{
			Search.Note.Show(problem);
			return;
		}

		Search.AskSendRequest(who);
	}

	private void OnClose(object sender, RoutedEventArgs e)
	{
		Close();
	}
}
