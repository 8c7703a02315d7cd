using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace EvroMex
{
    /// <summary>
    /// A release described by the update manifest:
    /// {"channel":"pilot","version":"1.0.1","size":123,"sha256":"..."}.
    /// </summary>
    internal sealed class Release
    {
        private readonly string sha256;

        private Release(Version version, long size, string sha256)
        {
            Version = version;
            Size = size;
            this.sha256 = sha256;
        }

        public Version Version { get; private set; }
        public long Size { get; private set; }

        /// <summary>
        /// Returns the release the manifest describes, or null when it is not newer than current.
        /// A malformed manifest, or one for another channel, throws InvalidDataException.
        /// </summary>
        public static Release Verify(byte[] manifest, string channel, Version current)
        {
            Dictionary<string, object> fields;
            try
            {
                fields = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(
                    new UTF8Encoding(false, true).GetString(manifest));
            }
            catch (Exception) { throw new InvalidDataException("Manifesto de atualização inválido."); }
            object value;
            string name = fields != null && fields.TryGetValue("channel", out value) ? value as string : null;
            string text = fields != null && fields.TryGetValue("version", out value) ? value as string : null;
            string hash = fields != null && fields.TryGetValue("sha256", out value) ? value as string : null;
            object size = fields != null && fields.TryGetValue("size", out value) ? value : null;
            Version version;
            if (name == null || text == null || hash == null || !(size is int || size is long) ||
                Convert.ToInt64(size) <= 0 || !Version.TryParse(text, out version) ||
                !Regex.IsMatch(hash, "\\A[0-9a-fA-F]{64}\\z"))
                throw new InvalidDataException("Manifesto de atualização inválido.");
            if (name != channel) throw new InvalidDataException("O manifesto é de outro canal de atualização.");
            if (version <= current) return null;
            return new Release(version, Convert.ToInt64(size), hash.ToUpperInvariant());
        }

        /// <summary>
        /// Throws InvalidDataException unless the file has the manifest's length and SHA-256.
        /// </summary>
        public void VerifyPackage(string path)
        {
            using (FileStream file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (SHA256 sha = SHA256.Create())
            {
                if (file.Length != Size ||
                    BitConverter.ToString(sha.ComputeHash(file)).Replace("-", "") != sha256)
                    throw new InvalidDataException("O pacote de atualização não confere com o manifesto.");
            }
        }
    }
}
