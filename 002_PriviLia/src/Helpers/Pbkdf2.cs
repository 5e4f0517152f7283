/*
 * Derives key bytes from a password and salt by PBKDF2 as in RFC 2898, with HMAC-SHA1 as the
 * pseudorandom function. GenerateDerivedKey splits the requested length into 20-byte blocks and
 * writes each block's 1-based index big-endian through IntToOctet. F then fills that block in one
 * shared output buffer, which is cut to dkLen at the end. All MAC work uses the single hMac field,
 * which F re-keys before every MAC.
 */
using System;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Macs;
using Org.BouncyCastle.Crypto.Parameters;

namespace PriviLia.Helpers
{
    class Pbkdf2
    {
        readonly IMac hMac = new HMac(new Sha1Digest());

        /// <summary>
        /// Computes one block as U1 xor U2 xor ... xor Uc. U1 is the HMAC of salt plus block index,
        /// and each later U is the HMAC of the previous one, so with c = 1 only U1 is written; a
        /// null salt is skipped.
        /// </summary>
        private void F(byte[] P, byte[] S, int c, byte[] iBuf, byte[] outBytes, int outOff)
        {
            var state = new byte[hMac.GetMacSize()];
            var param = new KeyParameter(P);

            hMac.Init(param);

            if (S != null)
            {
                hMac.BlockUpdate(S, 0, S.Length);
            }
            
            hMac.BlockUpdate(iBuf, 0, iBuf.Length);
            hMac.DoFinal(state, 0);

            Array.Copy(state, 0, outBytes, outOff, state.Length);

            for (var count = 1; count != c; count++)
            {
                hMac.Init(param);
                hMac.BlockUpdate(state, 0, state.Length);
                hMac.DoFinal(state, 0);

                for (var j = 0; j != state.Length; j++)
                {
                    outBytes[outOff + j] ^= state[j];
                }
            }
        }

        private void IntToOctet(byte[] Buffer, int i)
        {
            Buffer[0] = (byte)(i >> 24);
            Buffer[1] = (byte)(i >> 16);
            Buffer[2] = (byte)(i >> 8);
            Buffer[3] = (byte)i;
        }

        /// <summary>
        /// Create Derived Key using PBDKDF2 with SHA-1
        /// </summary>
        /// <param name="dkLen">Derived Key length</param>
        /// <param name="mPassword">Master Password</param>
        /// <param name="mSalt">Matser Salt</param>
        /// <param name="mIterationCount">Iteration count</param>
        /// <returns></returns>
        public byte[] GenerateDerivedKey(int dkLen, byte[] mPassword, byte[] mSalt, int mIterationCount)
        {
            var hLen = hMac.GetMacSize();
            // Ceiling division: dkLen 32 gives l = (32 + 19) / 20 = 2 blocks, 40 bytes, cut to 32
            // below.
            var l = (dkLen + hLen - 1) / hLen;
            var iBuf = new byte[4];
            var outBytes = new byte[l * hLen];
            byte[] Key;

            for (var i = 1; i <= l; i++)
            {
                IntToOctet(iBuf, i);
                F(mPassword, mSalt, mIterationCount, iBuf, outBytes, (i - 1) * hLen);
            }

            // return DK
            Key = new byte[dkLen];
            Buffer.BlockCopy(outBytes, 0, Key, 0, dkLen);
            return Key;
        }
    }
}
