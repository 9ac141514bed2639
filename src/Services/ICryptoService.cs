/*
 * Generates a key from a password, encodes and decodes text, and encodes or decodes synchronizer
 * passwords tied to a Guid.
 */
using System;
using System.Security.Cryptography;

namespace synchronizer.Services
{
    public interface ICryptoService : IConfigured
    {
        string GenerateKey(string password);

        /// <summary>
        /// Encode returns an Encoded value that Decode takes back, while the WithIV pair works on
        /// plain strings with an IV supplied by the caller.
        /// </summary>
        Encoded Encode(string key, string plaintext);

        string EncodeWithIV(string key, string iv, string plaintext);

        string Decode(string key, Encoded encoded);

        string DecodeWithIV(string key, string iv, string encoded);

        string DecodeSynchronizerPassword(string encryptedPassword, Guid guid);

        string EncodeSynchronizerPassword(string plainTextPassword, Guid guid);
    }
}
