using System;

namespace synchronizer.Tfs4jira2.Unity
{
    /// <summary>
    /// Marks a class as an application-wide service; it carries no data.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public class ApplicationServiceAttribute : Attribute
    {
    }
}
