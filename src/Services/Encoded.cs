/*
 * Holds an IV and a ciphertext as two settable string properties.
 */
namespace synchronizer.Services
{
    public class Encoded
    {
        public string Iv { get; set; }

        public string Ciphertext { get; set; }
    }
}
