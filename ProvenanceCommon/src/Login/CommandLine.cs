using Provenance.Common.Game.ThirdParty;
using Provenance.Common.Settings;

namespace Provenance.Common.Login;

/// <summary>The request a switch, shortcut, or browser, makes of the launcher.</summary>
public sealed record PlayRequest(string? Handle,
                                 ThirdPartyHook? Platform,
                                 string? Profile,
                                 string? Character = null,
                                 string? World = null);

/// <summary>What <c>--play</c> resolved to, and the settings it would read under.</summary>
public sealed record CommandLineTarget(Account Account,
                                       ThirdPartyHook Platform,
                                       string? Profile,
                                       string? Character = null,
                                       string? World = null);

/// <summary>Parses the launcher's command line.</summary>
/// <remarks>
/// Switches are taken from anywhere on the line. A dash or slash token that is not one of the
/// calling executable's own switches is reported as unknown.
/// </remarks>
public static class CommandLine
{
    public const string BothPlatforms = "Choose either --windower or --ashita, not both.";
    public const string NeedsPlay = "Add --play \"<handle name>\" to say which account to log in.";
    public const string BadCharacter = "--character needs a character's name: letters only, up to 15.";
    public const string BadWorld = "--world needs a world's name: letters and numbers only, up to 15.";
    public const string WorldNeedsCharacter = "--world goes with --character, to say which world that character is on.";

    public static string NeedsName(string flag) => $"{flag} needs a name after it.";

    /// <summary>The problem a switch the launcher does not know is reported as.</summary>
    public static string UnknownSwitch(string name)
        => $"Provenance doesn't know the switch {name}. To log in from the command line, "
           + "use --play \"<handle name>\" with --windower or --ashita.";

    /// <summary>
    /// Returns null both when no login switch appears, with problem left null, and on an error,
    /// with problem set. Callers tell the two apart by problem.
    /// </summary>
    public static PlayRequest? Parse(IReadOnlyList<string> args,
                                     out string? problem,
                                     IReadOnlyCollection<string>? appSwitches = null)
    {
        problem = null;
        string? handle = null, profile = null, character = null, world = null;
        // wanted records whether any login switch appeared at all.
        bool wanted = false, windower = false, ashita = false;

        for (int i = 0; i < args.Count; i++)
        {
            (string name, string? attached) = Split(args[i]);

            // Split lowercases the name, so "--PLAY" matches too.
            switch (name)
            {
                case "--play":
                case "--profile":
                case "--character":
                case "--world":
                    wanted = true;

                    // The next argument is taken as the value only when it is not itself a switch.
                    string? value = attached;
                    if (value is null)
                    {
                        // Only a "--" token stops the value, so a "-x" or "/x" after --play is
                        // taken as the handle.
                        if (i + 1 >= args.Count || IsLauncherSwitch(args[i + 1]))
                            value = null;
                        else
                            value = args[++i];
                    }

                    // A blank or whitespace value counts as missing, as does "--play=".
                    string trimmed = value is null ? "" : value.Trim();

                    if (string.IsNullOrEmpty(trimmed))
                    {
                        problem = NeedsName(name);
                        return null;
                    }

                    // A repeated switch keeps its last value.
                    if (name == "--play") handle = trimmed;
                    else if (name == "--profile") profile = trimmed;
                    else if (name == "--character") character = trimmed;
                    else world = trimmed;
                    break;

                // Both flags are only recorded here. The clash is reported after the loop, so
                // their order on the line does not matter.
                case "--windower": wanted = windower = true; break;
                case "--ashita": wanted = ashita = true; break;

                // Plain words that start with neither '-' nor '/' are skipped silently.
                default:
                    // A dash or slash token that is not one of this executable's own switches is
                    // an unknown switch. Only the switch is named, never an attached value.
                    if (args[i].StartsWith('-') || args[i].StartsWith('/'))
                    {
                        // With no appSwitches list, every dash or slash token reaching here is a
                        // problem. The lookup ignores case.
                        if (appSwitches is null
                            || !appSwitches.Contains(name, StringComparer.OrdinalIgnoreCase))
                        {
                            // The token is used as typed, so the message keeps the user's case and
                            // drops anything after '='.
                            problem = UnknownSwitch(
                                args[i].Split('=', 2, StringSplitOptions.None)[0]);
                            return null;
                        }
                    }

                    break;
            }
        }

        // Without a login switch the line is not a play request, and no problem is reported.
        if (!wanted) return null;

        // The checks run in this order and only the first failure is reported. For example, a
        // missing --play hides a platform clash.
        problem = handle is null ? NeedsPlay
            : windower && ashita ? BothPlatforms
            : character is not null && !AutoLogin.IsName(character) ? BadCharacter
            : world is not null && character is null ? WorldNeedsCharacter
            : world is not null && !AutoLogin.IsWorld(world) ? BadWorld
            : null;

        if (problem is not null) return null;

        // Neither flag leaves the platform null.
        ThirdPartyHook? asked = windower ? ThirdPartyHook.Windower
            : ashita ? ThirdPartyHook.Ashita : null;

        return new PlayRequest(handle, asked, profile, character, world);
    }

    /// <summary>Whether <paramref name="arg" /> is a switch rather than a name to act on.</summary>
    private static bool IsLauncherSwitch(string arg) => arg.StartsWith("--", StringComparison.Ordinal);

    /// <summary>Splits "--switch=value" into its switch and its value.</summary>
    private static (string Name, string? Value) Split(string arg)
    {
        // The switch name is lowercased; an attached value keeps its case.
        int at = IsLauncherSwitch(arg) ? arg.IndexOf('=') : -1;

        // Only "--" tokens are split, at the first '=', so "--play=a=b" gives the handle "a=b".
        // Other tokens are lowercased whole.
        return at < 0
            ? (arg.ToLowerInvariant(), (string?)null)
            : (arg[..at].ToLowerInvariant(), arg[(at + 1)..]);
    }
}
