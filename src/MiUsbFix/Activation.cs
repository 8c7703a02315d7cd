using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace MiUsbFix
{
    /// <summary>
    /// Offline activation: a per-user RSA key is kept under DPAPI, its modulus goes out as a
    /// request, and the returned OAEP-SHA256 ciphertext is decrypted into a DPAPI-protected token.
    /// </summary>
    internal static class Activation
    {
        public const string TokenFile = "pilot-token.dpapi";
        private const string KeyFile = "activation-request.dpapi";
        private const string RequestPrefix = "MIUSBFIX-REQUEST-1:";
        private const string ActivationPrefix = "MIUSBFIX-ACTIVATION-1:";

        public static void CreateRequest(string profile, string destination)
        {
            Directory.CreateDirectory(profile);
            string keyPath = Path.Combine(profile, KeyFile);
            // An existing key is reused, so repeated requests from one profile all carry the same
            // modulus.
            if (!File.Exists(keyPath))
            {
                CngKeyCreationParameters parameters = new CngKeyCreationParameters();
                // Plaintext export is required because the private key is persisted only as a
                // DPAPI-wrapped PKCS#8 blob, not in a key container.
                parameters.ExportPolicy = CngExportPolicies.AllowPlaintextExport;
                parameters.KeyUsage = CngKeyUsages.Decryption;
                // Key size in bits as a little-endian int; 2048 bits gives the 256-byte modulus
                // that ReadRecord insists on.
                parameters.Parameters.Add(new CngProperty("Length", BitConverter.GetBytes(2048), CngPropertyOptions.None));
                using (CngKey key = CngKey.Create(CngAlgorithm.Rsa, null, parameters))
                {
                    byte[] exportedKey = key.Export(CngKeyBlobFormat.Pkcs8PrivateBlob);
                    try { WriteProtected(keyPath, exportedKey); }
                    finally { Array.Clear(exportedKey, 0, exportedKey.Length); }
                }
            }

            using (CngKey key = ReadKey(keyPath))
            using (RSACng rsa = new RSACng(key))
            {
                // Only the modulus is sent; the issuer assumes the exponent 65537.
                byte[] publicKey = rsa.ExportParameters(false).Modulus;
                File.WriteAllText(destination, RequestPrefix + Convert.ToBase64String(publicKey), Encoding.ASCII);
            }
        }

        public static void Issue(string request, string destination, string token)
        {
            byte[] modulus = ReadRecord(request, RequestPrefix);
            // Rejects a modulus whose top bit is clear (not a full 2048 bits) or that is even.
            if ((modulus[0] & 0x80) == 0 || (modulus[modulus.Length - 1] & 0x01) == 0)
                throw new InvalidDataException("O pedido de ativação contém uma chave inválida.");

            byte[] tokenBytes = Encoding.ASCII.GetBytes(token);
            try
            {
                using (RSACng rsa = new RSACng())
                {
                    rsa.ImportParameters(new RSAParameters
                    {
                        Modulus = modulus,
                        Exponent = new byte[] { 0x01, 0x00, 0x01 }
                    });
                    byte[] encrypted = rsa.Encrypt(tokenBytes, RSAEncryptionPadding.OaepSHA256);
                    // CreateNew fails rather than overwrite an existing activation file.
                    using (StreamWriter writer = new StreamWriter(new FileStream(destination, FileMode.CreateNew), Encoding.ASCII))
                        writer.Write(ActivationPrefix + Convert.ToBase64String(encrypted));
                }
            }
            finally { Array.Clear(tokenBytes, 0, tokenBytes.Length); }
        }

        public static void Apply(string profile, string activationFile)
        {
            string keyPath = Path.Combine(profile, KeyFile);
            // The activation can only be decrypted by the key created in this profile, so a
            // request must come first.
            if (!File.Exists(keyPath))
                throw new InvalidOperationException("Gere um pedido de ativação neste usuário do Windows primeiro.");

            byte[] encrypted = ReadRecord(activationFile, ActivationPrefix);
            byte[] decrypted;
            using (CngKey key = ReadKey(keyPath))
            using (RSACng rsa = new RSACng(key))
            {
                try { decrypted = rsa.Decrypt(encrypted, RSAEncryptionPadding.OaepSHA256); }
                catch (CryptographicException)
                {
                    // OAEP failure means a different key or altered bytes; both are reported as
                    // the same error.
                    throw new InvalidDataException("Este arquivo foi emitido para outro pedido ou está danificado.");
                }
            }

            try
            {
                // The token is validated before it is stored so a malformed credential never
                // reaches the profile.
                if (!Pilot.IsToken(Encoding.ASCII.GetString(decrypted)))
                    throw new InvalidDataException("A credencial contida no arquivo de ativação é inválida.");
                WriteProtected(Path.Combine(profile, TokenFile), decrypted);
            }
            finally { Array.Clear(decrypted, 0, decrypted.Length); }

            // The key is single-use; failure to delete is ignored because the token is already
            // saved.
            try { File.Delete(keyPath); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        private static CngKey ReadKey(string filename)
        {
            byte[] protectedBytes = File.ReadAllBytes(filename);
            byte[] key = ProtectedData.Unprotect(protectedBytes, null, DataProtectionScope.CurrentUser);
            try { return CngKey.Import(key, CngKeyBlobFormat.Pkcs8PrivateBlob); }
            finally { Array.Clear(key, 0, key.Length); }
        }

        /// <summary>
        /// Both record types are a prefix plus base64 of exactly 256 bytes; anything else is
        /// rejected with one message.
        /// </summary>
        private static byte[] ReadRecord(string filename, string prefix)
        {
            using (StreamReader reader = new StreamReader(filename, Encoding.ASCII, false))
            {
                // A 256-byte value is 344 base64 characters plus the prefix; filling all 400 chars
                // means the file is too long.
                char[] buffer = new char[400];
                int count = reader.ReadBlock(buffer, 0, buffer.Length);
                // Only trailing line breaks are tolerated, e.g. a file saved with a final newline.
                string text = new string(buffer, 0, count).TrimEnd('\r', '\n');
                if (count < buffer.Length && text.StartsWith(prefix, StringComparison.Ordinal))
                {
                    try
                    {
                        byte[] mathematicalValue = Convert.FromBase64String(text.Substring(prefix.Length));
                        if (mathematicalValue.Length == 256) return mathematicalValue;
                    }
                    catch (FormatException) { }
                }
            }
            throw new InvalidDataException("O arquivo de ativação selecionado está em formato inválido.");
        }

        /// <summary>
        /// Writes to a unique temp file, then swaps it in, so an interrupted write never leaves a
        /// partial file at the target.
        /// </summary>
        internal static void WriteProtected(string filename, byte[] secret)
        {
            string replacement = filename + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                byte[] encrypted = ProtectedData.Protect(secret, null, DataProtectionScope.CurrentUser);
                File.WriteAllBytes(replacement, encrypted);
                if (File.Exists(filename)) File.Replace(replacement, filename, null);
                else File.Move(replacement, filename);
            }
            finally
            {
                // Leftover temp file exists only if a step failed; after a successful move or
                // replace it is gone.
                if (File.Exists(replacement)) File.Delete(replacement);
            }
        }
    }
}
