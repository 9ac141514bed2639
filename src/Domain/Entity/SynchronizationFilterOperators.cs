/*
 * Filter enums: how filters combine, which comparison each one applies and which system it
 * targets.
 */
namespace synchronizer.Domain.Entity
{
    public enum FilterMatching { AtLeastOneFilter, AllFilters }

    public enum FilterOperator { None, Equals, NotEquals, StartsWith, DoesntStartWith, Contains, DoesntContain }

    /// <summary>
    /// Starts at 1, so default(FilterType) is 0, which matches neither member.
    /// </summary>
    public enum FilterType { Jira = 1, Tfs = 2 }
}
