using System;
using System.Security.Cryptography;

namespace Intel.LANRAVO.CryptoExtensions
{   
    // Key Derivation Using FIPS SP 800-108 (Supersedes FIPS SP 800-56C)

    // Usage:
    // 
    // (1) Generate a key derivation key (KDK):
    //  
    //     Kdk kdk = CryptoKeyDerivation.GenerateKdk(32);
    //
    // You can modify the length and the PRF used in calls to this function.
    // The default length is suitable for HMAC-SHA-256.
    //
    // (2) Derive a new Key using the KDK:
    // 
    //     byte[] Test_Key = CryptoKeyDerivation.DeriveNistKey(kdk.key, Test_Label, null, 32);
    // 
    // You can modify the label, expected length, context and PRF used in calls to this function.
    //
    // Be sure to generate a new key for each purpose.

    public class Kdk
    {
        public byte[] seed;
        public byte[] key;
    }

    public class CryptoKeyDerivation
    {
        public enum KeyDerivationPrf { HMAC_SHA_256, HMAC_SHA_384, HMAC_SHA_512 };
        
        public static uint GetPrfLen(KeyDerivationPrf prf)
        {
            switch (prf)
            {
                case KeyDerivationPrf.HMAC_SHA_256:
                    return 32;

                case KeyDerivationPrf.HMAC_SHA_384:
                    return 48;


                case KeyDerivationPrf.HMAC_SHA_512:
                    return 64;


                default:
                    throw new ApplicationException("Invalid PRF.");
            }
        }

        public static PrfDelegate GetPrf(KeyDerivationPrf prf)
        {
            switch (prf)
            {
                case KeyDerivationPrf.HMAC_SHA_256:
                    return DoSha256Hmac;

                case KeyDerivationPrf.HMAC_SHA_384:
                    return DoSha384Hmac;

                case KeyDerivationPrf.HMAC_SHA_512:
                    return DoSha512Hmac;

                default:
                    throw new ApplicationException("Invalid PRF.");
            }
        }

        private static byte[] DoSha256Hmac(byte[] key, byte[] data)
        {
            return CryptoMacs.DoSha256Hmac(key, data);
        }

        private static byte[] DoSha384Hmac(byte[] key, byte[] data)
        {
            return CryptoMacs.DoSha384Hmac(key, data);
        }

        private static byte[] DoSha512Hmac(byte[] key, byte[] data)
        {
            return CryptoMacs.DoSha512Hmac(key, data);
        }


        /// <summary>
        /// The seed must be at least twice key_len, and key_len cannot exceed the PRF output size.
        /// For example, with SHA-256 key_len can be at most 32, so the seed needs at least 64
        /// bytes.
        /// </summary>
        public static Kdk DeriveKdkFromSeed(byte[] seed, uint key_len, KeyDerivationPrf prf = KeyDerivationPrf.HMAC_SHA_256)
        {
            if ((seed == null) || (seed.Length < 2 * key_len))
            {
                throw new System.ArgumentException("Invalid cryptographic seed parameter. Seed must be at least 2x the length of the requested key.");
            }

            uint prf_len = GetPrfLen(prf);

            if (key_len > prf_len)
            {
                throw new System.ArgumentException("Invalid key_len parameter. Unable to generate KDK of requested length.");
            }

            Kdk kdk = null;

            try
            {
                kdk = new Kdk();

                kdk.seed = new byte[seed.Length];
                Array.Copy(seed, kdk.seed, seed.Length);

                // This is an HMAC under an all-zero key of PRF length, applied over the seed, and
                // it is fully determined by the seed.
                byte[] NULL_KEY = new byte[prf_len];
                Array.Clear(NULL_KEY, 0, NULL_KEY.Length);
                kdk.key = GetPrf(prf)(NULL_KEY, seed);
                // The PRF output is truncated to key_len. Resize allocates a new array, so the
                // full-length output is never cleared.
                Array.Resize(ref kdk.key, (int)key_len);

                return kdk;
            }
            catch (Exception e)
            {
                if (kdk != null)
                {
                    if (kdk.seed != null) Array.Clear(kdk.seed, 0, kdk.seed.Length);
                    if (kdk.key != null) Array.Clear(kdk.key, 0, kdk.key.Length);
                }
                // Using throw e resets the stack trace of the original exception.
                throw e;
            }

        }


        /// <summary>
        /// The random seed is zeroed in finally. The copy held in kdk.seed remains until the caller
        /// clears it.
        /// </summary>
        public static Kdk GenerateKdk(uint key_len, KeyDerivationPrf prf = KeyDerivationPrf.HMAC_SHA_256)
        {
            byte[] seed = null;

            try
            {
                seed = new byte[2 * key_len];
                using (RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider())
                {
                    rng.GetBytes(seed);
                }
                return DeriveKdkFromSeed(seed, key_len, prf);
            }
            finally
            {
                if (seed != null) Array.Clear(seed, 0, seed.Length);
            }

        }


        /// <summary>
        /// This is the counter-mode KDF: each block is PRF(kdk, [i]32 || label || 0x00 || context
        /// || [L]32), where L is key_len in bits, written big-endian.
        /// </summary>
        public static byte[] DeriveNistKey(byte[] kdk, byte[] label, byte[] context, uint key_len, KeyDerivationPrf prf = KeyDerivationPrf.HMAC_SHA_256)
        {
            /*
            SP 800-108 Section 5.1, replicating for PDU: A one-zero byte divider between the label and the context

            The fixed input data might encode some part or all of this 
            arbitrary binary string. (The proof of security in [9/10]assumes that 
            the fixed input encodes all of this string[/11].) One low-cost approach for 
            encoding a part of the string would be to map the entire string to a 
            fixed-length value using a pre-computed collision resistant hash 
            function.
            Recommendation for Key Derivation Using Pseudorandom Functions
                SP800-108r1 page 9
            In addition, to ensure that it is computationally infeasible to find two
            (Label || 0x00 || Context) combinations that result in the same
            fixed-length value in the input data, protection against collisions
            should be established in the context of the application.
            */
            if (kdk == null)
            {
                throw new System.ArgumentException("Invalid kdk parameter.");
            }
            if ((label == null) || (label.Length == 0))
            {
                throw new System.ArgumentException("Invalid key derivation label parameter. NIST requires that a suitable label be selected.");
            }

            // The limit keeps 8 * key_len within a uint when it becomes L.
            if (key_len > 0x1FFFFFFF)
            {
                throw new System.ArgumentException("Invalid key_len parameter. Requested key length is too long.");
            }

            uint prf_len = GetPrfLen(prf);

            // This rounds up. For example, key_len 40 with SHA-256 (32) takes 2 iterations, giving
            // 64 bytes that are then truncated to 40.
            uint num_iterations = key_len / prf_len;
            if (key_len % prf_len != 0)
            {
                num_iterations++;
            }

            byte[] all_Ki = new byte[num_iterations * prf_len];
            byte[] @fixed = new byte[4 + label.Length + 1 + (context != null ? context.Length : 0) + 4];
            byte[] key = new byte[key_len];

            try
            {
                for (uint i = 1; i <= num_iterations; i++)
                {
                    byte[] I = BitConverter.GetBytes(i);
                    // BitConverter is little-endian on the supported platforms, and SP 800-108
                    // expects the counter big-endian.
                    Array.Reverse(I);
                    Array.Copy(I, @fixed, I.Length);

                    // Only the counter prefix changes between iterations, so the rest of the fixed
                    // input is written just once.
                    if (i == 1)   // To avoid uneccessary copies, we only create and hash fixed once.
                    {
                        Array.ConstrainedCopy(label, 0, @fixed, I.Length, label.Length);

                        // A new byte[1] is zero, so this supplies the 0x00 divider between label
                        // and context.
                        byte[] separator = new byte[1];
                        Array.ConstrainedCopy(separator, 0, @fixed, I.Length + label.Length, separator.Length);

                        uint context_length = 0;
                        if ((context != null)&&(context.Length != 0))
                        {
                            Array.ConstrainedCopy(context, 0, @fixed, I.Length + label.Length + separator.Length, context.Length);
                            context_length = (uint)context.Length;
                        }

                        byte[] L = BitConverter.GetBytes(8 * key_len);
                        Array.Reverse(L);
                        Array.ConstrainedCopy(L, 0, @fixed, (int)(I.Length + label.Length + separator.Length + context_length), L.Length);

                    }

                    byte[] Ki = GetPrf(prf)(kdk, @fixed);
                    Array.ConstrainedCopy(Ki, 0, all_Ki, ((int)i - 1) * (int)prf_len, (int)prf_len);

                    Array.Clear(Ki, 0, Ki.Length);
                }

                Array.ConstrainedCopy(all_Ki, 0, key, 0, (int)key_len);

                return key;
            }

            catch (Exception e)
            {
                if (key != null) Array.Clear(key, 0, key.Length);
                throw e;
            }

            finally
            {
                if (@fixed != null) Array.Clear(@fixed, 0, @fixed.Length);
                if (all_Ki != null) Array.Clear(all_Ki, 0, all_Ki.Length);
            }
        }
    }
}
