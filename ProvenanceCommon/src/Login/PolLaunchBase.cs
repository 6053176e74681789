namespace Provenance.Common.Login;

/// <summary>The launch's end codes under the names the hook's endings go by: the numbers of <see cref="LoadResult.Codes"/>.</summary>
public static class PolLaunchBase
{
    public static class ExitCode
    {
        public const int PolRefusedLogin = LoadResult.Codes.Refused;
        public const int BadPolRuntimeDir = LoadResult.Codes.PolNotInstalled;
        public const int NoPolHandle = LoadResult.Codes.StoreReset;
        public const int HandleRefused = LoadResult.Codes.HandleRefused;
        public const int AccountNotice = LoadResult.Codes.RefusedAccountBlocked;
        public const int NeedsSavedDetailsAgain = LoadResult.Codes.MissingDetails;
        public const int PolChatUnreachable = LoadResult.Codes.Unconfirmed;
    }
}
