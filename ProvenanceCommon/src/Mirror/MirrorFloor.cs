using System;

namespace Provenance.Common.Mirror
{
    /// <summary>A fixed date built into this client.</summary>
    public static class MirrorFloor
    {
        /// <summary>The floor's publish time, in UTC.</summary>
        public static readonly DateTimeOffset Published = new DateTimeOffset(2026, 11, 16, 19, 48, 0, TimeSpan.Zero);
    }
}
