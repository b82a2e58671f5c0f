namespace LicenseStatus
{
    internal enum LicenseStatus
    {
        NotChecked = 0,
        Licensed = 1,
        Invalid = 2,
        Expired = 3,
        HardwareMismatch = 4,
        Blocked = 5,
        Tampered = 6,
        Revoked = 7,
        Deactivated = 8,
        Reactivated = 9,
        ConnectionLost = 10
    }
}
