/*
 * Async delegate that installs a named AddonKind into a Windower folder from a branch.
 */
using Provenance.Common.Game.ThirdParty;
using Provenance.Common.Game.Windower;

namespace Provenance.Wpf.ViewModels.Settings;

public delegate Task<WindowerInstallResult> WindowerInstaller(string windowerDir, string branch, AddonKind kind, string name);
