namespace TortaNix
{
    /// <summary>
    /// The codes a custom action returns to Windows Installer.
    /// </summary>
    public enum ActionResult
    {
        Success = 0,
        Failure = 1603,
        NotExecuted = 1626
    }
}
