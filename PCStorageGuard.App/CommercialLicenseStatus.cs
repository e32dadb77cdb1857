namespace PCStorageGuard.App;

internal sealed record CommercialLicenseStatus(bool IsProActive, string Edition, string? Email, string Message)
{
    public static CommercialLicenseStatus Free(string message) => new(false, "Free", null, message);

    public static CommercialLicenseStatus Pro(string? email, string message) => new(true, "Pro", email, message);
}
