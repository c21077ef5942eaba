/*
 * Checks a node-locked licence. The machine name is hashed into a short Machine ID, and a key
 * passes only when it verifies as an RSA PKCS#1 v1.5 SHA-256 signature of that ID under the
 * embedded public key. The key is kept in the plug-in settings, and IsLicensed re-verifies it on
 * each read. TryApplyKey runs the same Verify and stores the key only when it passes.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Rhino;

namespace Calrero.Licensing
{
    /// <summary>
    /// Node-locked licence: a key is the vendor's RSA-SHA256 signature of this machine's ID, in
    /// base64. Only the vendor's public key is held here, so no key can be made from this code.
    /// </summary>
    public static class LicenseManager
    {
        private const string KeySetting = "LicenseKey";
        private const string Contact = "licensing@vendor.example";

        private const string VendorPublicKey =
            "MIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEAwsxEoN32C+5ap6sOek7Au1xgqG+CbEl6KBLk1Oz9iEVR+ur9GWw7ozTVChlT" +
            "VgvF11lsWig9UgBo3D16wfNpNjpz3aTZFwgKEX9cuatD4qrblbqUllkzD/hECiCFJ3C18iSKgj3+nqJa3A3Pin8Z9hMb7IpmkEd4AW03" +
            "arios+Z3hK4wea7PuNBb2jAWTCesAo5d1jHEnMk1Qpr8Y3FqDA5uZ1w0C9k35F9fzePRFk0rYwgNtboYQGpXLVCsRds2SHcwmNH0g6ue" +
            "+hXTC6lm94xk5wAE+VLbAAfdATRljIeU8zegim0RoHDBp0Z4xWkXYFuzlTpMClnWLK7DnMHIXQIDAQAB";

        /// <summary>
        /// Filled on the first read of MachineId and reused after that.
        /// </summary>
        private static string _machineId;

        /// <summary>Stable for this machine: the first 16 hex digits of a SHA-256 of its name, as XXXX-XXXX-XXXX-XXXX.</summary>
        public static string MachineId
        {
            get
            {
                if (_machineId == null)
                {
                    string hex = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Environment.MachineName)));
                    // For example, a digest whose hex begins 3F2A9C01B7D4E6F8 gives
                    // 3F2A-9C01-B7D4-E6F8; Convert.ToHexString writes uppercase digits.
                    _machineId = hex.Substring(0, 4) + "-" + hex.Substring(4, 4) + "-" + hex.Substring(8, 4) + "-" + hex.Substring(12, 4);
                }
                return _machineId;
            }
        }

        /// <summary>
        /// Reads the stored key, which is empty when none is stored and so fails Verify, and checks
        /// its signature again on every access.
        /// </summary>
        public static bool IsLicensed => Verify(CalreroPlugin.Instance.Settings.GetString(KeySetting, ""), out _);

        public static string StatusText()
        {
            return IsLicensed
                ? "Licensed for this machine (Machine ID " + MachineId + ")."
                : "No valid licence for this machine (Machine ID " + MachineId + ").";
        }

        /// <summary>Stores the key when it is valid for this machine; otherwise the stored key stays and the reason is returned.</summary>
        public static bool TryApplyKey(string key, out string error)
        {
            if (!Verify(key, out error)) return false;
            // The key is stored trimmed, the same form Verify decoded, so the stored value passes
            // again when IsLicensed reads it.
            CalreroPlugin.Instance.Settings.SetString(KeySetting, key.Trim());
            return true;
        }

        public static bool EnsureLicensed(bool report)
        {
            if (IsLicensed) return true;
            if (report)
            {
                RhinoApp.WriteLine("Calrero: " + StatusText());
                RhinoApp.WriteLine("Calrero: send the Machine ID {0} to {1} and enter the key with CalreroLicense.", MachineId, Contact);
            }
            return false;
        }

        private static bool Verify(string key, out string error)
        {
            error = null;
            if (string.IsNullOrWhiteSpace(key))
            {
                error = "No licence key was entered.";
                return false;
            }
            byte[] signature;
            // Leading and trailing white space is dropped before decoding; a string that is not
            // base64 is caught and reported, not thrown.
            try { signature = Convert.FromBase64String(key.Trim()); }
            catch (FormatException)
            {
                error = "The licence key is malformed (not base64).";
                return false;
            }
            using (RSA rsa = RSA.Create())
            {
                rsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(VendorPublicKey), out _);
                // An RSA signature is exactly the modulus size in bytes; a 2048-bit key, for
                // example, needs 2048 / 8 = 256 bytes.
                if (signature.Length != rsa.KeySize / 8)
                {
                    error = "The licence key is malformed (wrong length).";
                    return false;
                }
                // The signed message is the UTF-8 text of the formatted Machine ID, dashes
                // included, so a signature over any other text fails here.
                if (!rsa.VerifyData(Encoding.UTF8.GetBytes(MachineId), signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                {
                    error = "The licence key is not valid for this machine (Machine ID " + MachineId + ").";
                    return false;
                }
            }
            return true;
        }
    }
}
