namespace synchronizer.Connectors.Tfs.Sources.Users
{
    /// <summary>
    /// Lists the allowed users for display, e.g. in user mapping screens.
    /// </summary>
    public interface ITfsUsersViewSource : ITfsUsersSource
    {
    }
}
