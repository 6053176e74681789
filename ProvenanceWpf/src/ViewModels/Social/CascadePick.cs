using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using Provenance.Common.Social;
using Provenance.Wpf.ViewModels.Shared;

namespace Provenance.Wpf.ViewModels.Social;

/// <summary>
/// A two- or three-level lookup picker. Code 0 means nothing is chosen. The top level lists the
/// lookup's non-empty first parts.
/// </summary>
public sealed partial class CascadePick : ObservableObject
{
    readonly IReadOnlyList<MyProfileChoice> _rows;
    readonly int _levels;
    readonly string _notSet;

    // The code Set loaded, reported as Code until the picker is touched.
    long _initial;
    bool _touched;
    bool _setting;

    /// <param name="rows">The lookup rows</param>
    /// <param name="levels">Two or three levels</param>
    /// <param name="notSet">What the top level reads before anything is chosen</param>
    public CascadePick(IReadOnlyList<MyProfileChoice> rows, int levels, string notSet)
    {
        _rows = rows;
        _levels = levels;
        _notSet = notSet;
        var tops = new List<string> { notSet };
        // The not-set entry comes first; blank first parts are dropped and repeats collapse in
        // first-seen order.
        tops.AddRange(rows.Select(r => Part(r, 0)).Where(p => p.Length > 0).Distinct());
        Tops = new KeepList<string>(tops);
    }

    public IReadOnlyList<string> Tops { get; }
    public ObservableCollection<string> Mids { get; } = new();
    public ObservableCollection<Choice<long>> Leaves { get; } = new();
    public bool HasMid => _levels >= 3;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsSet))]
    string? _top;

    [ObservableProperty] string? _mid;
    [ObservableProperty] Choice<long>? _leaf;
    public bool IsSet => Top is not null && Top != _notSet;

    public event System.Action? Changed;

    /// <summary>The loaded code until the picker is touched; after that the chosen leaf's code, or 0 where nothing is set.</summary>
    public long? Code
    {
        get
        {
            if (!_touched) return _initial;
            // Null when a top is chosen but no leaf yet; 0 when the top is the not-set entry.
            return IsSet ? Leaf?.Code : 0L;
        }
    }

    /// <summary>Loads the picker with a code without counting as a change.</summary>
    public void Set(long code)
    {
        _initial = code;
        _touched = false;
        // Suppresses Touch and the single-leaf auto-pick, so loading neither raises Changed nor
        // marks the picker touched.
        _setting = true;
        try
        {
            var match = code == 0 ? null : _rows.FirstOrDefault(r => r.Code == code);
            // Order matters: setting Top fills Mids or Leaves, setting Mid fills Leaves, and only
            // then can the leaf be found. An unknown code shows as not set while Code still
            // reports it.
            Top = match is null ? _notSet : Part(match, 0);
            if (match is not null && HasMid) Mid = Part(match, 1);
            Leaf = match is null ? null : Leaves.FirstOrDefault(l => l.Code == code);
        }
        finally
        {
            _setting = false;
        }
    }

    /// <summary>
    /// A missing part reads as empty, so such rows never reach the top list.
    /// </summary>
    static string Part(MyProfileChoice r, int i) => i < r.Parts.Count ? r.Parts[i].Trim() : "";

    void FillLeaves(IEnumerable<MyProfileChoice> rows, int part)
    {
        foreach (var r in rows)
            Leaves.Add(new Choice<long>(r.Code, Part(r, part)));
        // A lone leaf is chosen for the user, but not while loading, so Set keeps its own result.
        if (Leaves.Count == 1 && !_setting)
        {
            Leaf = Leaves[0];
        }
    }

    void Touch()
    {
        if (_setting) return;
        _touched = true;
        Changed?.Invoke();
    }

    partial void OnTopChanged(string? value)
    {
        Mids.Clear();
        Leaves.Clear();
        // Clearing the lower levels can run OnMidChanged and OnLeafChanged, so one change may
        // raise Changed more than once.
        Mid = null;
        Leaf = null;
        if (IsSet && HasMid)
        {
            foreach (var m in _rows.Where(r => Part(r, 0) == value)
                     .Select(r => Part(r, 1)).Distinct())
                Mids.Add(m);
        }
        else if (IsSet)
        {
            FillLeaves(_rows.Where(r => Part(r, 0) == value), 1);
        }
        Touch();
    }

    partial void OnMidChanged(string? value)
    {
        if (!HasMid) return;
        Leaves.Clear();
        Leaf = null;
        if (value is not null)
            FillLeaves(_rows.Where(r => Part(r, 0) == Top && Part(r, 1) == value), 2);
        Touch();
    }

    partial void OnLeafChanged(Choice<long>? value) => Touch();
}
