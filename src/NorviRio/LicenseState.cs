namespace NorviRio
{
    public enum LicenseState
    {
        NoConnection,
        NotChecked,
        Authorized,
        PreRegistered,
        NoLicense,
        Error
    }
}
