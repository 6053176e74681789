namespace Provenance.Common;

using System.Net.Http;

/// <summary>One User-Agent string for every HTTP client.</summary>
public static class HttpAgent
{
    public const string Provenance = "Provenance/1.0";

    public static void Set(HttpClient http) => http.DefaultRequestHeaders.UserAgent.ParseAdd(Provenance);
}
