/*
 * Checks that Ed25519.Verify accepts a known public key, empty message and signature, and rejects
 * the same signature once one of its bits is flipped.
 */
using System;
using Xunit;

namespace CydaRo
{
    public class Ed25519Tests
    {
        private static byte[] Hex(string s)
        {
            // Two hex digits make one byte; an odd trailing digit is dropped because the length is
            // halved.
            byte[] b = new byte[s.Length / 2];
            for (int i = 0; i < b.Length; i++)
                b[i] = Convert.ToByte(s.Substring(2 * i, 2), 16);
            return b;
        }

        // RFC 8032 7.1 TEST 1 (빈 메시지)
        [Fact]
        public void Rfc8032Test1VerifiesAndOneFlippedBitDoesNot()
        {
            byte[] key = Hex("d75a980182b10ab7d54bfed3c964073a0ee172f3daa62325af021a68f707511a");
            byte[] sig = Hex("e5564300c360ac729086e2cc806e828a84877f1eb8e5d974d873e06522490155"
                + "5fb8821590a33bacc61e39701cf9b46bd25bf5f0595bbe24655141438e7a100b");
            Assert.True(Ed25519.Verify(key, new byte[0], sig));
            sig[10] ^= 1;
            Assert.False(Ed25519.Verify(key, new byte[0], sig));
        }
    }
}
