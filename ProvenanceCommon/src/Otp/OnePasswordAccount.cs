namespace Provenance.Common.Otp;

// One 1Password account: the ID the command stores, with the URL and email the user recognises it by.
public sealed record OnePasswordAccount(string Id, string Url, string Email);
