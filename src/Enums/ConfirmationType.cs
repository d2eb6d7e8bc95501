namespace Draberia.Enums
{
    /// <summary>
    /// What a confirmation modal asks, so its closer knows what to do.
    /// </summary>
    public enum ConfirmationType
    {
        DeleteClient,
        ResetPassword,
        UpdateAvailable
    }
}
