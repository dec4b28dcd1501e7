using System;
using System.Diagnostics;
using System.Linq;
using System.Numerics;
using System.Text;
using Xunit;

namespace AcheckPalette.Tests
{
    /// <summary>The LISP functions (ackpid) and (ackverify KEY EMAIL), and the Ed25519 check behind the latter.</summary>
    [Collection("cad")]
    public class LispTests
    {
        // RFC 8032, section 7.1, tests 1 and 2: public key, message, signature.
        private static readonly string[][] Vectors =
        {
            new[] { "d75a980182b10ab7d54bfed3c964073a0ee172f3daa62325af021a68f707511a", "",
                "e5564300c360ac729086e2cc806e828a84877f1eb8e5d974d873e065224901555fb8821590a33bacc61e39701cf9b46bd25bf5f0595bbe24655141438e7a100b" },
            new[] { "3d4017c3e843895a92b70aa74d1b7ebc9c982ccf2ec4968cc0cd55f12af4660c", "72",
                "92a009a9f0d4cab8720e820b5f642540a2b27b5416503f8fb3762223ebdb69da085ac1e43e15996e458f3613d0f11d8c387b2eaeb4302aeeb00d291612bb0c00" },
        };

        private readonly Cad _cad;

        public LispTests(Cad cad)
        {
            _cad = cad;
        }

        /// <summary>
        /// Turns each pair of hex digits into one byte, so "0a1f" gives { 0x0A, 0x1F } and "" gives
        /// an empty array; a lone trailing digit is dropped.
        /// </summary>
        private static byte[] Hex(string hex)
        {
            return Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(2 * i, 2), 16)).ToArray();
        }

        [Fact]
        public void AckPidGivesTheIdThatEndsEveryFileName()
        {
            string pid = Process.GetCurrentProcess().Id.ToString();
            // The host shows a LISP string result in quotes, so the history ends with the quoted
            // process id. The report and log paths carry the same id just before their extension.
            Assert.EndsWith("\"" + pid + "\"", _cad.Run("(ackpid)"));
            Assert.EndsWith("_" + pid + ".txt", AcheckPaths.Report);
            Assert.EndsWith("_" + pid + ".log", AcheckPaths.Log);
        }

        [Fact]
        public void AckVerifyRefusesAKey()
        {
            // The host prints nil when a LISP function returns a null buffer, so a refused key
            // shows as a history ending in nil.
            Assert.EndsWith("nil", _cad.Run("(ackverify \"x\" \"a@b.c\")"));
        }

        [Fact]
        public void AckVerifyIsNilForMalformedOrForeignKeys()
        {
            // The first vector's signature, in Base64, makes a well-formed key that is not valid
            // here. The calls cover no arguments, a missing email, an empty key, a blank email, a
            // four-character key, and that key with a real email.
            string foreign = Convert.ToBase64String(Hex(Vectors[0][2]));
            foreach (string call in new[]
            {
                "(ackverify)", "(ackverify \"" + foreign + "\")", "(ackverify \"\" \"a@b.c\")",
                "(ackverify \"" + foreign + "\" \"  \")", "(ackverify \"AAAA\" \"a@b.c\")", "(ackverify \"" + foreign + "\" \"a@b.c\")"
            })
                Assert.EndsWith("nil", _cad.Run(call));
        }

        [Fact]
        public void Ed25519AcceptsTheRfc8032Vectors()
        {
            foreach (string[] v in Vectors)
                Assert.True(Ed25519Verify.Verify(Hex(v[0]), Hex(v[1]), Hex(v[2])));
        }

        [Fact]
        public void Ed25519RefusesTamperedOrMisshapenInput()
        {
            // flip copies the array and toggles one bit, counting from the low bit of byte 0. Bit
            // 3 falls in R, bit 300 falls in byte 37 (bit 4) inside S, and bit 9 falls in byte 1
            // of the key.
            byte[] pub = Hex(Vectors[1][0]), msg = Hex(Vectors[1][1]), sig = Hex(Vectors[1][2]);
            Func<byte[], int, byte[]> flip = (b, bit) =>
            {
                byte[] c = (byte[])b.Clone();
                c[bit / 8] ^= (byte)(1 << (bit % 8));
                return c;
            };
            Assert.False(Ed25519Verify.Verify(pub, flip(msg, 0), sig));
            Assert.False(Ed25519Verify.Verify(pub, msg, flip(sig, 3)));
            Assert.False(Ed25519Verify.Verify(pub, msg, flip(sig, 300)));
            Assert.False(Ed25519Verify.Verify(flip(pub, 9), msg, sig));

            // S + L signs the same equation; RFC 8032 wants S below L.
            BigInteger l = BigInteger.Pow(2, 252) + BigInteger.Parse("27742317777372353535851937790883648493");
            // The appended zero byte keeps BigInteger from reading the little-endian S as
            // negative. S + L stays below 2^254, so it fits in 32 bytes; padding with zeros and
            // taking 64 rebuilds a full signature with R unchanged.
            byte[] s = (new BigInteger(sig.Skip(32).Concat(new byte[1]).ToArray()) + l).ToByteArray();
            Assert.False(Ed25519Verify.Verify(pub, msg, sig.Take(32).Concat(s).Concat(new byte[64]).Take(64).ToArray()));

            // A 63-byte signature, a 31-byte key and a null message must each give false.
            Assert.False(Ed25519Verify.Verify(pub, msg, sig.Take(63).ToArray()));
            Assert.False(Ed25519Verify.Verify(pub.Take(31).ToArray(), msg, sig));
            Assert.False(Ed25519Verify.Verify(pub, null, sig));
            // The correct signature over a different message is refused.
            Assert.False(Ed25519Verify.Verify(pub, Encoding.UTF8.GetBytes("acheck-desktop:A@B.C"), sig));
        }
    }
}
