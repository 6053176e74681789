// Stands in for Risk of Rain 2's Language: the game's text, looked up by token.
using System.Runtime.CompilerServices;

namespace RoR2;

/// <summary>
/// One language's text by token; a token with no text gives the token back. The lookups aren't
/// inlined, so that a Harmony patch on one holds for every caller
/// </summary>
public class Language
{
  private readonly Dictionary<string, string> stringsByToken = new();

  /// <summary>
  /// The language the game shows
  /// </summary>
  public static Language currentLanguage { get; } = new();

  public void SetStringByToken(string token, string localizedString) => stringsByToken[token] = localizedString;

  [MethodImpl(MethodImplOptions.NoInlining)]
  public string GetLocalizedStringByToken(string token) =>
    stringsByToken.TryGetValue(token, out var text) ? text : token;

  [MethodImpl(MethodImplOptions.NoInlining)]
  public static string GetString(string token) => currentLanguage.GetLocalizedStringByToken(token);

  [MethodImpl(MethodImplOptions.NoInlining)]
  public static string GetStringFormatted(string token, params object[] args) =>
    string.Format(GetString(token), args);
}
