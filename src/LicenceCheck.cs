using System;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;

namespace AcheckPalette
{
    /// <summary>
    /// AutoCAD licence gate.
    ///
    /// (ackverify KEY email) verifies a Base64 Ed25519 signature over
    /// Encoding.UTF8.GetBytes("acheck-desktop:" + upper-cased email).
    /// </summary>
    public class LicenceCheck
    {
        // Embedded public key (Ed25519).
        private static readonly byte[] AcheckPub = new byte[32]; // placeholder: Ed25519 public key
        private const string Prefix = "acheck-desktop:";

        // (ackverify KEY EMAIL) -> T if the signature covers this email, else nil
        [LispFunction("ackverify")]
        public ResultBuffer AckVerify(ResultBuffer args)
        {
            // Any failure, including a malformed argument or a verify exception, returns nil so
            // the Lisp caller only ever sees T or nil.
            try
            {
                if (args == null) return null;
                var a = args.AsArray();
                if (a.Length < 2) return null;
                string key = ((a[0].Value ?? "").ToString()).Trim();
                // The email is trimmed and upper-cased before signing, so keys verify regardless
                // of the case the user types.
                string email = ((a[1].Value ?? "").ToString()).Trim().ToUpperInvariant();
                if (key.Length == 0 || email.Length == 0) return null;
                byte[] sig;
                // A key that is not valid Base64 yields nil rather than an error.
                try { sig = Convert.FromBase64String(key); }
                catch { return null; }
                byte[] msg = Encoding.UTF8.GetBytes(Prefix + email);
                return Ed25519Verify.Verify(AcheckPub, msg, sig)
                    ? new ResultBuffer(new TypedValue((int)LispDataType.T_atom, true))
                    : null;
            }
            catch { return null; }
        }
    }
}
