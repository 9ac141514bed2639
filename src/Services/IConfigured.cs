/*
 * Declares a single configured() call, which the crypto, scanning and transitioner services
 * inherit.
 */
using System.Security.Cryptography;

namespace synchronizer.Services
{
    public interface IConfigured
    {
        void configured();
    }
}
