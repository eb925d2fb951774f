using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace OxmlGit
{
    /// <summary>
    /// A licence key is the licensee's name (UTF-8) and the vendor's RSA signature of it, each
    /// base64, joined by a dot. Only the vendor's public key is held here; the private key that
    /// signs keys is not part of the product.
    /// </summary>
    public static class LicenseManager
    {
        public enum LicenseStatus { Valid, Invalid, Missing }

        public class LicenseResult
        {
            public LicenseStatus Status { get; set; }
            public string Message { get; set; }
            public string LicenseKey { get; set; }
        }

        private const string PublicKey = "<RSAKeyValue><Modulus>" +
            "yj3T6uPM/FTP4I1lJsGPHLKHwL8Y/Y0zRpl+64/crHIMw8ZMIBrqPf7kNtXmtbWobA08NMDO+5O3rfPrKeh4CfyoHcgH7jWyDIeBobsCFTf1wptk6LGBf/oix/VH" +
            "FAEmMfKbiWjMh+gOoGWA7JIJy+s5Sws73R30aE1xWB6BtxsjLZf319+tz1pJubsonmuUS9IZUiF2k3ppn9DxZNGO/VuYcFNLrIbqwVQq2Zje84ZEHON1KAhqIPuy" +
            "c4XayGzddb0ILAA3DA4ql8t44ixViXM+Ov2Y9QZp2nAyodB67MBzZr8tlz5HI3MeH3isZTEolPfiUXvRJaSsEfZGMZYilw==" +
            "</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        private static string KeyFile => Path.Combine(Logger.Dir, "license.key");

        /// <summary>Valid only when the signature verifies; the key comes back with its white space removed.</summary>
        public static LicenseResult Verify(string key)
        {
            string normalized = string.Concat((key ?? "").Where(c => !char.IsWhiteSpace(c)));
            string[] parts = normalized.Split('.');
            byte[] payload, signature;
            try
            {
                if (parts.Length != 2) throw new FormatException();
                payload = Convert.FromBase64String(parts[0]);
                signature = Convert.FromBase64String(parts[1]);
            }
            catch (FormatException) { return new LicenseResult { Status = LicenseStatus.Invalid, Message = Lang.T("license.badFormat") }; }

            bool signed;
            using (var rsa = RSA.Create())
            {
                rsa.FromXmlString(PublicKey);
                try { signed = rsa.VerifyData(payload, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1); }
                catch (CryptographicException) { signed = false; }
            }
            if (!signed) return new LicenseResult { Status = LicenseStatus.Invalid, Message = Lang.T("license.badSignature") };
            return new LicenseResult
            {
                Status = LicenseStatus.Valid,
                Message = Lang.T("license.licensedTo", Encoding.UTF8.GetString(payload)),
                LicenseKey = normalized
            };
        }

        /// <summary>Verifies the stored key again on every call.</summary>
        public static LicenseResult VerifyStored()
        {
            if (!File.Exists(KeyFile)) return new LicenseResult { Status = LicenseStatus.Missing, Message = Lang.T("license.noKey") };
            return Verify(File.ReadAllText(KeyFile));
        }

        public static void SaveKey(string key)
        {
            Directory.CreateDirectory(Logger.Dir);
            File.WriteAllText(KeyFile, key);
        }
    }
}
