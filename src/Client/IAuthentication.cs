/*
 * Contract for applying authentication to an outgoing web request.
 */
using System.Net;

namespace synchronizer.Client
{
    public interface IAuthentication
    {
        void SetAuthentication(WebRequest req);
    }
}
