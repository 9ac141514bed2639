using System;

namespace MarkupConverter
{
    /// <summary>
    /// Raised when no converter is registered for an HTML tag.
    /// </summary>
    public class UnknownTagException : Exception
    {
        public string TagName { get; }

        public UnknownTagException(string tagName)
            : base($"No converter registered for tag '{tagName}'")
        {
            TagName = tagName;
        }
    }
}
