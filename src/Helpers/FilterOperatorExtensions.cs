/*
 * Turns a FilterOperator into the lowercase English phrase that is shown to the user.
 */
using synchronizer.Domain.Entity;

namespace synchronizer.Helpers
{
    public static class FilterOperatorExtensions
    {
        /// <summary>
        /// The operator as shown to the user, e.g. "doesn't start with"; empty for None.
        /// </summary>
        public static string GetView(this FilterOperator filterOperator)
        {
            switch (filterOperator)
            {
                case FilterOperator.Equals:
                    return "equals";
                case FilterOperator.NotEquals:
                    return "not equals";
                case FilterOperator.StartsWith:
                    return "starts with";
                case FilterOperator.DoesntStartWith:
                    return "doesn't start with";
                case FilterOperator.Contains:
                    return "contains";
                case FilterOperator.DoesntContain:
                    return "doesn't contain";
                // Reached for None and for any other value, including an int cast to
                // FilterOperator that names no member. Callers therefore never get null.
                default:
                    return string.Empty;
            }
        }
    }
}
