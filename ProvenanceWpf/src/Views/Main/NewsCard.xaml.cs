using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Provenance.Wpf.ViewModels.Main;

namespace Provenance.Wpf.Views.Main;

/// <summary>News's slide motion, banner and hover/focus pause, with their motion kept out of the view model.</summary>
public partial class NewsCard : UserControl
{
    public NewsCard()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    MainViewModel? Vm => DataContext as MainViewModel;

    void OnNewsHover(object sender, MouseEventArgs e) => Vm?.News.HoldSlides(true);

    void OnNewsLeave(object sender, MouseEventArgs e)
    {
        // Keyboard focus inside the card keeps the pause after the pointer leaves.
        if (sender is UIElement ui && ui.IsKeyboardFocusWithin) return;
        Vm?.News.HoldSlides(false);
    }

    /// <summary>Tabbing into the card holds the slide show too; leaving the card
    /// takes the hold away unless the pointer is still over it.</summary>
    void OnNewsFocus(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (sender is UIElement ui) Vm?.News.HoldSlides(ui.IsKeyboardFocusWithin || ui.IsMouseOver);
    }

    void OnBannerFailed(object sender, ExceptionRoutedEventArgs e) => Vm?.News.BannerFailed();

    void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.OldValue is MainViewModel before) before.News.Slid -= AnimateNews;
        if (e.NewValue is MainViewModel vm) vm.News.Slid += AnimateNews;
    }

    void AnimateNews(int dir)
    {
        // With system animation off, the slide still changes, just without motion.
        if (!SystemParameters.ClientAreaAnimation) return;
        // The TranslateTransform has to be set on NewsContent in XAML, or no animation runs.
        if (NewsContent.RenderTransform is not TranslateTransform shift) return;
        var time = TimeSpan.FromMilliseconds(340);
        var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
        // The sign of dir picks the side the content comes in from. For example, dir 1 starts it
        // 80 px to the right and eases it to 0 over 340 ms. A new slide replaces any motion still
        // running.
        shift.BeginAnimation(TranslateTransform.XProperty,
            new DoubleAnimation(80 * dir, 0, time) { EasingFunction = ease });
        NewsContent.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, time) { EasingFunction = ease });
    }
}
