/*
 * Holds the face placement for each set, which ProfilePictureCrop.For looks up by exact,
 * case-sensitive key. A set missing here gets ProfilePictureCrop.Default instead, so a typo in a
 * key falls back quietly rather than failing.
 */
namespace Provenance.Common.PolFormat;

/// <summary>
/// Where the face is, in each set's cell. Centres are in the cell's own 64x96 pixels and may lie
/// outside it.
/// </summary>
internal static class ProfilePictureCropTable
{
    /// <summary>
    /// Within shrinks a diameter wider than its rectangle to the shorter side, then clamps the
    /// centre so the whole circle stays inside. Example: square_game_002 in a 64x96 cell at (0,0)
    /// gives d = min(66, 64) = 64, x = clamp(-16, 32, 32) = 32 and y = clamp(41, 32, 64) = 41, so
    /// the region is (0, 9, 64).
    /// </summary>
    public static readonly Dictionary<string, ProfilePictureCrop> Crops = new()
    {
        ["employee_002"] = new(32, 44.8, 96),
        ["employee_003"] = new(32, 44.8, 96),
        ["employee_005"] = new(32, 44.8, 96),
        ["employee_006"] = new(32, 44.8, 96),
        ["employee_007"] = new(32, 44.8, 73),
        ["employee_008"] = new(32, 44.8, 62),
        ["employee_010"] = new(32, 44.8, 66.5),
        ["employee_011"] = new(32, 44.8, 68),
        ["square_game_001"] = new(39, 46, 96),
        ["square_game_002"] = new(-16, 41, 66),
        ["square_game_003"] = new(32, 44.8, 83),
        ["square_game_004"] = new(40.5, 44.5, 92.5),
        ["square_game_005"] = new(32, 42, 96),
        ["square_game_006"] = new(35.5, 48.5, 75),
        ["square_game_008"] = new(29.5, 44.8, 78.5),
        ["square_game_010"] = new(42.5, 0, 96),
        ["square_game_011"] = new(32, 44.8, 96),
        ["square_game_012"] = new(32, 53, 96),
        ["square_game_013"] = new(32, 44.8, 96),
        ["square_game_014"] = new(32, 44.8, 96),
        ["square_game_015"] = new(32, 44.8, 96),
        ["square_game_016"] = new(32, 44.8, 96),
        ["square_game_017"] = new(32, 44.8, 96),
        ["square_game_019"] = new(32, 44.8, 96),
        ["square_game_020"] = new(32, 44.8, 96),
        ["square_game_021"] = new(32, 44.8, 96),
        ["square_game_022"] = new(32, 44.8, 96),
        ["square_game_023"] = new(32, 44.8, 96),
        ["square_game_024"] = new(33.5, 60.5, 96),
        ["square_game_025"] = new(44.5, 56, 96),
        ["square_game_026"] = new(32, 44.8, 88.5),
        ["square_game_027"] = new(37.5, 47.5, 96),
        ["square_game_029"] = new(32, 44.8, 96),
        ["square_game_030"] = new(32, 44.8, 96),
        ["square_game_031"] = new(32, 44.8, 96),
        ["square_game_032"] = new(32, 44.8, 96),
        ["square_game_033"] = new(32, 44.8, 96),
        ["square_game_034"] = new(32, 44.8, 96),
        ["square_game_035"] = new(32, 44.8, 96),
        ["square_game_036"] = new(32, 44.8, 96),
        ["subcontract_001"] = new(39, 36.5, 64),
        ["subcontract_003"] = new(32, 48.5, 64),
        ["subcontract_005"] = new(32, 15.5, 68.5),
        ["subcontract_006"] = new(32, 27, 62.5),
        ["subcontract_007"] = new(80, 0, 96),
    };
}
