using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using static Provenance.Common.PolFormat.ProfilePictureCatalog;


namespace Provenance.Wpf.ViewModels.Social;



/* The profile picture picker's state - which category is open, which
   picture is picked. */
public sealed partial class ProfilePicturePickerViewModel : ObservableObject {
    readonly Catalog _catalog;
    readonly Func<int, ImageSource?> _image;
    readonly int _current;
    ProfilePictureTile? _picked;
    bool _syncing;


    public ProfilePicturePickerViewModel( Catalog catalog, Func<int, ImageSource?> image, int currentPic ) {
        _catalog = catalog;
        _image = image;
        _current = currentPic;


        /* Open on the current picture's category and name that picture;
           without one in the catalog, open on the first category. */
        var current = catalog.ProfilePictures.FirstOrDefault( p => p.Id == currentPic );
        // Set after the fields above because the generated setter runs OnCategoryChanged, which
        // needs _catalog, _image and _current.
        Category = current == null
            ? catalog.Categories.FirstOrDefault()
            : catalog.Categories.FirstOrDefault( c => c.Key == current.CategoryKey )!;
        // Without the current picture in the catalog, nothing is named and no tile is marked, so
        // CanUse stays false until one is picked.
        Chosen = current == null ? "" : "Current: " + current.Name;
    }


    public IReadOnlyList<Category> Categories => _catalog.Categories;

    [ ObservableProperty ] Category? category;

    /* The open category's tiles. */
    [ ObservableProperty ] IReadOnlyList<ProfilePictureTile> tiles = Array.Empty<ProfilePictureTile>();

    /* The tile selected in the grid, and the name shown for the pick. */
    [ ObservableProperty ] ProfilePictureTile? selectedTile;
    [ ObservableProperty ] string chosen = "";

    /* True once there is a picture to use. */
    [ ObservableProperty ] bool canUse;


    /* The id to put on the character, or none - the result the window
       returns when it closes. */
    public int? Result { get; private set; }


    public bool Use() {
        Result = _picked?.ProfilePicture.Id;
        // Result is set even when unchanged, but only a different picture returns true. E.g.
        // current 12 and pick 12 give Result 12 and false.
        return Result is int id && id != _current;
    }


    partial void OnCategoryChanged( Category? value ) {
        if ( value == null )
            return;

        var tiles = _catalog.ProfilePictures.Where( p => p.CategoryKey == value.Key )
                            .Select( p => new ProfilePictureTile( p, _image( p.Id ) ) ).ToList();


        /* Switching categories keeps the pick; its tile here, if any,
           becomes the picked one. */
        foreach ( var tile in tiles )
            tile.IsSelected = _picked != null ? tile.ProfilePicture.Id == _picked.ProfilePicture.Id : tile.ProfilePicture.Id == _current;
        if ( _picked != null )
            _picked = tiles.FirstOrDefault( t => t.IsSelected ) ?? _picked;


        // Guards OnSelectedTileChanged, so restoring the selection here leaves Chosen and CanUse
        // untouched.
        _syncing = true;
        Tiles = tiles;
        SelectedTile = tiles.FirstOrDefault( t => t.IsSelected );
        _syncing = false;

        /* With nothing picked yet, the current picture's tile counts as
           the pick. */
        if ( _picked == null && SelectedTile is { } current ) {
            _picked = current;
            CanUse = true;
        }
    }


    /* A tile selected in the grid becomes the pick; ignored while the
       category's tiles are being filled in. */
    partial void OnSelectedTileChanged( ProfilePictureTile? value ) {
        // A null selection keeps the existing pick.
        if ( _syncing || value == null )
            return;

        if ( _picked != null && !ReferenceEquals( _picked, value ) )
            _picked.IsSelected = false;
        _picked = value;
        value.IsSelected = true;
        Chosen = value.ProfilePicture.Name;
        CanUse = true;
    }
}
