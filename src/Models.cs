/*
 * Two immutable records carry license status details and the result of starting a checkout; their
 * positional parameters become init-only properties compared by value.
 */
namespace CynoVel;

internal sealed record LicenseStatusInfo(
    string LicenseId,
    string Plan,
    string Status,
    string Email,
    long ExpiresAt,
    int DaysRemaining,
    int TrialDays,
    bool TrialRequireCard,
    bool StripeConfigured,
    bool CanManageBilling);

internal sealed record CheckoutStartResult(
    string Mode,
    string Provider,
    string SessionId,
    string PollToken,
    string CheckoutUrl,
    string LicenseKey,
    string LicenseId,
    int DaysRemaining);
