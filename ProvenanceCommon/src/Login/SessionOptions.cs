using Provenance.Common.Game.ThirdParty;
using Provenance.Common.Game.Windower;

namespace Provenance.Common.Login;

/// <summary>Everything one "play" was asked for. Copied from the settings when a start begins,
/// so a setting changed while the game starts can't redirect the command already in flight.</summary>
public sealed partial record SessionOptions(
  bool Lean = false,
  string ThirdPartyHookProfile = null,
  int HomeSlot = 0,
  IReadOnlyDictionary<string, WindowerAddonList> WindowerLists = null,
  WindowerAddonList WindowerShared = null,
  string HandleKey = null,
  bool Plain = false,
  string Character = null,
  string CharacterWorld = null,
  bool AcceptLicence = false,
  int? CharacterSlot = null,
  ThirdPartyHook? Platform = null,
  // A restart by this copy, rather than a player's Play: the launch skips the update checks and
  // the login window, and runs with the account's own stored options.
  bool Restart = false,
  // A character picked under an account, and its server. Each overrides the account's stored
  // character and server for this one launch, so the account's own stored options are never changed.
  string CharacterOverride = null,
  string WorldOverride = null,
  // This start shows no opening movie.
  bool SkipMovie = false)
{
  /// <summary>Whether this launch takes over the login itself: the hook accepts the licence, picks the
  /// character or logs back in after a drop, so the platforms' own auto-login must stay out.</summary>
  public bool TakesOver => AcceptLicence || Restart || Character is not null || CharacterSlot is not null;

  /// <summary>The Windower add-ons to leave out: the auto-enter add-on when this launch takes
  /// over the login itself, none when it doesn't.</summary>
  public IReadOnlyList<string> WindowerLeaveOut =>
    TakesOver ? ["autoenterkey"] : Array.Empty<string>();

  /// <summary>The same for Ashita.</summary>
  public IReadOnlyList<string> AshitaLeaveOut =>
    TakesOver ? ["autologin"] : Array.Empty<string>();
}
