/*
 * Checks Ed25519 signatures using BigInteger arithmetic modulo P. Points are kept in extended
 * coordinates so that addition needs no inversion, and Mul builds scalar multiples out of Add.
 * Verify decodes the key and R, hashes R, key and message with SHA-512 into k, and compares S·B
 * with R + k·A. Malformed input or any exception yields false.
 */
using System;
using System.Numerics;
using System.Security.Cryptography;

namespace AcheckPalette
{
    /// <summary>
    /// Pure managed Ed25519 verification (RFC 8032). The .NET 8 BCL has no
    /// Ed25519, so this carries its own implementation.
    ///
    /// BigInteger is two's-complement: positive values whose top bit is set
    /// MUST carry a leading 0x00 byte, or they read as negative.
    /// Every byte[]->BigInteger conversion below goes through FromLe, which
    /// pads unconditionally.
    /// </summary>
    public static class Ed25519Verify
    {
        /// <summary>
        /// Static initializers run in declaration order: P comes first, and D and SqrtM1 must be
        /// set before RecoverX computes Bx.
        /// </summary>
        static readonly BigInteger P = BigInteger.Pow(new BigInteger(2), 255) - 19;
        static readonly BigInteger L = BigInteger.Pow(new BigInteger(2), 252) + BigInteger.Parse("27742317777372353535851937790883648493");
        static readonly BigInteger D = Mod(BigInteger.Parse("-121665") * Inv(new BigInteger(121666)));
        /// <summary>
        /// Squares to -1 modulo P; RecoverX multiplies by it when its first root candidate fails
        /// the check.
        /// </summary>
        static readonly BigInteger SqrtM1 = BigInteger.ModPow(new BigInteger(2), (P - 1) / 4, P);
        static readonly BigInteger By = Mod(new BigInteger(4) * Inv(new BigInteger(5)));
        static readonly BigInteger Bx = RecoverX(By, 0);

        struct Pt
        {
            public BigInteger X, Y, Z, T;
            public Pt(BigInteger x, BigInteger y, BigInteger z, BigInteger t)
            { X = x; Y = y; Z = z; T = t; }
        }

        /// <summary>
        /// C#'s % keeps the dividend's sign, so negatives are shifted up: -3 mod 7 gives -3 and
        /// then 4. Results are always in 0..P-1.
        /// </summary>
        static BigInteger Mod(BigInteger a)
        {
            BigInteger r = a % P;
            return r < 0 ? r + P : r;
        }

        /// <summary>
        /// Fermat inverse, a^(P-2) mod P; an input of 0 gives 0 rather than an error.
        /// </summary>
        static BigInteger Inv(BigInteger a)
        {
            return BigInteger.ModPow(Mod(a), P - 2, P);
        }

        /// <summary>Little-endian bytes -> positive BigInteger (padded).</summary>
        static BigInteger FromLe(byte[] le)
        {
            // Example: {0xFF} alone reads as -1, while {0xFF, 0x00} reads as 255.
            byte[] padded = new byte[le.Length + 1];
            Array.Copy(le, padded, le.Length);
            return new BigInteger(padded);
        }

        /// <summary>
        /// Solves x² = (y² − 1)/(d·y² + 1) and returns -1 when no root exists, since valid results
        /// are never negative. The sign picks the parity of x, and x = 0 cannot take sign 1.
        /// </summary>
        static BigInteger RecoverX(BigInteger y, int sign)
        {
            if (y >= P) return -1;
            BigInteger y2 = Mod(y * y);
            BigInteger x2 = Mod(y2 - 1);
            BigInteger d2 = Mod(D * y2 + 1);
            BigInteger x = Mod(x2 * Inv(d2));
            x = BigInteger.ModPow(x, (P + 3) / 8, P);
            if (Mod(d2 * x * x - x2) != 0)
            {
                x = Mod(x * SqrtM1);
                if (Mod(d2 * x * x - x2) != 0) return -1;
            }
            if (x.IsZero && sign == 1) return -1;
            if ((int)(x & 1) != sign) x = Mod(P - x);
            return x;
        }

        /// <summary>
        /// Same formula serves a == b, which Mul relies on for doubling.
        /// </summary>
        static Pt Add(Pt a, Pt b)
        {
            BigInteger A = Mod((a.Y - a.X) * (b.Y - b.X));
            BigInteger B = Mod((a.Y + a.X) * (b.Y + b.X));
            BigInteger C = Mod(2 * a.T * b.T * D);
            BigInteger E = Mod(2 * a.Z * b.Z);
            BigInteger F = B - A;
            BigInteger G = E - C;
            BigInteger H = E + C;
            BigInteger I = B + A;
            return new Pt(Mod(F * G), Mod(H * I), Mod(G * H), Mod(F * I));
        }

        /// <summary>
        /// Scans n from its low bit, starting at the neutral point (0,1,1,0); n = 5 (binary 101)
        /// adds p and 4p, and n = 0 returns the neutral point.
        /// </summary>
        static Pt Mul(Pt p, BigInteger n)
        {
            Pt q = new Pt(0, 1, 1, 0);
            while (n > 0)
            {
                if (!(n & 1).IsZero) q = Add(q, p);
                p = Add(p, p);
                n >>= 1;
            }
            return q;
        }

        /// <summary>
        /// Compares X/Z and Y/Z by cross-multiplying, with no inversion; T is not compared.
        /// </summary>
        static bool Equal(Pt p, Pt q)
        {
            return Mod(p.X * q.Z - q.X * p.Z).IsZero
                && Mod(p.Y * q.Z - q.Y * p.Z).IsZero;
        }

        static bool Decompress(byte[] s, out Pt pt)
        {
            pt = new Pt();
            if (s == null || s.Length != 32) return false;
            // Works on a copy so that clearing the sign bit leaves the caller's key or R bytes
            // intact.
            byte[] y = new byte[32];
            Array.Copy(s, y, 32);
            int sign = (y[31] >> 7) & 1;
            y[31] &= 0x7F;
            BigInteger Y = FromLe(y);
            BigInteger X = RecoverX(Y, sign);
            if (X < 0) return false;
            pt = new Pt(X, Y, BigInteger.One, Mod(X * Y));
            return true;
        }

        /// <summary>
        /// Verifies an Ed25519 signature over a message.
        /// Fail closed on anything ambiguous.
        /// </summary>
        public static bool Verify(byte[] pub, byte[] msg, byte[] sig)
        {
            try
            {
                if (pub == null || pub.Length != 32) return false;
                if (sig == null || sig.Length != 64) return false;
                if (msg == null) return false;
                byte[] rBytes = new byte[32];
                byte[] sBytes = new byte[32];
                Array.Copy(sig, 0, rBytes, 0, 32);
                Array.Copy(sig, 32, sBytes, 0, 32);

                Pt A, R;
                if (!Decompress(pub, out A)) return false;
                if (!Decompress(rBytes, out R)) return false;
                BigInteger S = FromLe(sBytes);
                if (S >= L) return false;   // RFC 8032 malleability guard

                byte[] hIn = new byte[64 + msg.Length];
                Array.Copy(rBytes, 0, hIn, 0, 32);
                Array.Copy(pub, 0, hIn, 32, 32);
                Array.Copy(msg, 0, hIn, 64, msg.Length);

                byte[] h;
                using (SHA512 sha = SHA512.Create()) { h = sha.ComputeHash(hIn); }
                // The 64-byte digest is read as a 512-bit little-endian number and reduced mod L.
                BigInteger k = FromLe(h) % L;

                // base point B, projective
                Pt B = new Pt(Bx, By, BigInteger.One, Mod(Bx * By));
                Pt lhs = Mul(B, S);
                Pt rhs = Add(R, Mul(A, k));
                return Equal(lhs, rhs);
            }
            catch { return false; }
        }
    }
}
