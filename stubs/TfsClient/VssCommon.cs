// Stands in for the TFS / Azure DevOps client library (Microsoft.VisualStudio.Services.Common and the
// namespaces src/ only imports): credentials, the unauthorized exception and the collection helpers src/ calls.
using System;
using System.Collections.Generic;
using System.Net;

namespace Microsoft.VisualStudio.Services.Common
{
    /// <summary>Credentials handed to a connection: a user name (with domain when given) and a password.</summary>
    public class VssCredentials
    {
        internal NetworkCredential Credential { get; }

        public VssCredentials(WindowsCredential windowsCredential)
        {
            Credential = windowsCredential?.Credential;
        }

        internal VssCredentials(NetworkCredential credential)
        {
            Credential = credential;
        }

        public static implicit operator VssCredentials(VssBasicCredential basicCredential)
        {
            return new VssCredentials(basicCredential?.Credential);
        }

        /// <summary>The account name as sent to the server: DOMAIN\user when a domain is given.</summary>
        internal string AccountName
        {
            get
            {
                if (Credential == null)
                {
                    return null;
                }

                return string.IsNullOrEmpty(Credential.Domain) ? Credential.UserName : Credential.Domain + "\\" + Credential.UserName;
            }
        }
    }

    /// <summary>Basic (user name and password / personal access token) credential.</summary>
    public class VssBasicCredential
    {
        internal NetworkCredential Credential { get; }

        public VssBasicCredential(string userName, string password)
        {
            Credential = new NetworkCredential(userName, password);
        }
    }

    /// <summary>Windows (domain) credential.</summary>
    public class WindowsCredential
    {
        internal NetworkCredential Credential { get; }

        public WindowsCredential(NetworkCredential credentials)
        {
            Credential = credentials;
        }
    }

    /// <summary>The server refused the credentials (HTTP 401).</summary>
    public class VssUnauthorizedException : Exception
    {
        public VssUnauthorizedException(string message) : base(message)
        {
        }
    }

    public static class DictionaryExtensions
    {
        /// <summary>
        /// Reads a value converted to T; false (and default T) when the key is missing or the value does not convert.
        /// </summary>
        public static bool TryGetValue<T>(this IDictionary<string, object> dictionary, string key, out T value)
        {
            value = default(T);
            if (dictionary == null || !dictionary.TryGetValue(key, out var raw) || raw == null)
            {
                return false;
            }

            if (raw is T typed)
            {
                value = typed;
                return true;
            }

            try
            {
                value = (T)Convert.ChangeType(raw, typeof(T), System.Globalization.CultureInfo.InvariantCulture);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static TValue GetValueOrDefault<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key)
        {
            return dictionary.TryGetValue(key, out var value) ? value : default(TValue);
        }
    }

    public static class EnumerableExtensions
    {
        public static void ForEach<T>(this IEnumerable<T> collection, Action<T> action)
        {
            foreach (var item in collection)
            {
                action(item);
            }
        }
    }

    public static class CollectionsExtensions
    {
        /// <summary>Adds a key/value pair to a list of pairs.</summary>
        public static void Add<TKey, TValue>(this ICollection<KeyValuePair<TKey, TValue>> collection, TKey key, TValue value)
        {
            collection.Add(new KeyValuePair<TKey, TValue>(key, value));
        }
    }
}

namespace Microsoft.VisualStudio.Services.Client
{
    // src/ imports this namespace but uses nothing from it.
    internal static class NamespacePlaceholder
    {
    }
}

namespace Microsoft.VisualStudio.Services.Organization.WebApi
{
    // src/ imports this namespace but uses nothing from it.
    internal static class NamespacePlaceholder
    {
    }
}

namespace Microsoft.VisualStudio.Services.DelegatedAuthorization.WebApi
{
    // src/ imports this namespace but uses nothing from it.
    internal static class NamespacePlaceholder
    {
    }
}
