using System;
using System.Collections.Generic;
using System.Linq;

namespace synchronizer.Exceptions
{
    /// <summary>
    /// A lookup matched more than one identity; AllUniqueIdentifiers names every match.
    /// </summary>
    public class MultipleResultException : Exception
    {
        public IList<string> AllUniqueIdentifiers { get; }

        public MultipleResultException(string message, IEnumerable<string> allUniqueIdentifiers) : base(message)
        {
            AllUniqueIdentifiers = (allUniqueIdentifiers ?? Enumerable.Empty<string>()).ToList();
        }
    }
}
