/*
 * Pairs a message about typed account details with the field it concerns, as
 * AccountRules.CheckForm returns it.
 */
using Provenance.Common.Credentials;
using Provenance.Common.Otp;

namespace Provenance.Common.Login;

public sealed record FormProblem(string Text, AccountField Field);
