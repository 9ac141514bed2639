using Newtonsoft.Json.Linq;

namespace synchronizer.Helpers
{
    public static class ObjectHelpers
    {
        /// <summary>
        /// ToString of the value, or null for null (also for a JSON null).
        /// </summary>
        public static string NullableToString(this object value)
        {
            if (value == null || (value is JToken token && token.Type == JTokenType.Null))
            {
                return null;
            }
            return value.ToString();
        }

        public static bool IsNotNull(this object value)
        {
            return value != null;
        }
    }
}
