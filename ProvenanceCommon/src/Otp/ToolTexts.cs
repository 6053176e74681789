namespace Provenance.Common.Otp
{
    /// <summary>
    /// What Provenance says about a needed command-line tool, and what the offer to download it says,
    /// in one place, so every screen that mentions the tool says exactly the same thing.
    /// </summary>
    public static class ToolTexts
    {
        /// <summary>What is said when the helper can't be used: it couldn't be checked, is too old, or isn't installed.</summary>
        public static string Problem(FindState state, string tool) => state switch
        {
            FindState.CantCheck => $"Provenance couldn't check the {ToolFacts.Name(tool)} command-line tool.",
            FindState.TooOld    => $"The {ToolFacts.Name(tool)} command-line tool is too old for Provenance.",
            _                   => $"The {ToolFacts.Name(tool)} command-line tool isn't installed.",
        };

        /// <summary>What is said to offer the download, and what names the place it comes from.</summary>
        public static string Offer(FindState state, string tool)
        {
            // The CantCheck and TooOld offers open with Problem's own sentence, so the offer can't
            // drift from the problem text. Every other state gets the plain "needs" wording.
            var name = ToolFacts.Name(tool);
            return state switch
            {
                FindState.CantCheck => $"{Problem(state, tool)} It can download its own copy from {name}.",
                FindState.TooOld    => $"{Problem(state, tool)} It can download a newer copy from {name}.",
                _                   => $"Provenance needs the {name} command-line tool. It can download its own copy from {name}.",
            };
        }

        public static string Downloading(string tool) => $"Downloading the {ToolFacts.Name(tool)} command-line tool...";

        /// <summary>
        /// Result falls back to this text, so a finished install and a plain "ready" message always
        /// read the same.
        /// </summary>
        public static string Ready(string tool) => $"The {ToolFacts.Name(tool)} command-line tool is ready.";

        /// <summary>What is said once the download has ended, whatever the way it ended.</summary>
        public static string Result(string tool, ToolInstall result)
        {
            var name = ToolFacts.Name(tool);
            // Any value not named below, success included, ends in the Ready text, so only the
            // failures listed here get their own wording.
            return result switch
            {
                ToolInstall.DownloadFailed => $"Couldn't download the {name} command-line tool.",
                ToolInstall.CheckFailed    => $"The download didn't check out as {name}'s own, so Provenance deleted it.",
                ToolInstall.CantCheck      => $"Provenance couldn't check the download from {name}, so it deleted it.",
                ToolInstall.TooOld         => $"The download from {name} was an older version, so Provenance deleted it.",
                ToolInstall.NotSupported   => $"{name} doesn't make its command-line tool for this version of Windows.",
                _                          => Ready(tool),
            };
        }
    }
}
