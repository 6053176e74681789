/*
 * Holds one PlayOnline plugin's name and whether its boot ini value is 1.
 */
namespace Provenance.Common.Game.Ashita;

public readonly record struct AshitaPolPlugin(string Name, bool On);
