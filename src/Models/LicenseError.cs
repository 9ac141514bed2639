namespace synchronizer.Models
{
    /// <summary>
    /// NoError comes last, so it is not the default (0) value.
    /// </summary>
    public enum LicenseError
    {
        AddOnNotFound, // JIRA license for Synchronizer not found
        NotFound = AddOnNotFound, // same error: the add-on (and so its license) was not found
        UnknownError,  // License not possible to read
        Invalid,       // License was read but it was not valid
        AddOnTooOld, // The add-on is too old to get some important information and the user needs to update
        NoError // License is ok
    }
}
