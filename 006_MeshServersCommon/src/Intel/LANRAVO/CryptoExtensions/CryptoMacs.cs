/*
 * Computes HMAC tags with BouncyCastle over SHA-256, SHA-384 or SHA-512, returning 32, 48 or 64
 * bytes. The three methods differ only in the digest; each builds a fresh HMac, feeds all of data
 * at once and keeps no state between calls. The key derivation code uses them as its PRF, and the
 * CBC protection uses the SHA-256 one as its MAC.
 */
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Macs;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;


namespace Intel.LANRAVO.CryptoExtensions
{
    public class CryptoMacs
    {
        /////////////////////////////////////////////////////////////////////////////////
        // HMAC-SHA-256
        /////////////////////////////////////////////////////////////////////////////////
        public static byte[] DoSha256Hmac(byte[] key, byte[] data)
        {      
            HMac hmac = new HMac(new Sha256Digest());
            hmac.Init(new KeyParameter(key));

            // GetMacSize equals the digest output, 32 bytes here, so DoFinal fills the array
            // completely.
            byte[] mac = new byte[hmac.GetMacSize()];

            // data must be non-null, since its Length is read; an empty array yields the MAC of no
            // input.
            hmac.BlockUpdate(data, 0, data.Length);
            hmac.DoFinal(mac, 0);

            return mac;
        }

        /////////////////////////////////////////////////////////////////////////////////
        // HMAC-SHA-384
        /////////////////////////////////////////////////////////////////////////////////
        public static byte[] DoSha384Hmac(byte[] key, byte[] data)
        {
            HMac hmac = new HMac(new Sha384Digest());
            hmac.Init(new KeyParameter(key));

            byte[] mac = new byte[hmac.GetMacSize()];

            hmac.BlockUpdate(data, 0, data.Length);
            hmac.DoFinal(mac, 0);

            return mac;
        }

        /////////////////////////////////////////////////////////////////////////////////
        // HMAC-SHA-512
        /////////////////////////////////////////////////////////////////////////////////
        public static byte[] DoSha512Hmac(byte[] key, byte[] data)
        {
            HMac hmac = new HMac(new Sha512Digest());
            hmac.Init(new KeyParameter(key));

            byte[] mac = new byte[hmac.GetMacSize()];

            hmac.BlockUpdate(data, 0, data.Length);
            hmac.DoFinal(mac, 0);

            return mac;
        }
    }
}
