/*
 * Checks a configured feed for a newer signed release, downloads and stages its package, and later
 * starts it after verifying it again. CheckAndStage resolves the feed location, downloads it under
 * a size and time limit, and has SignedEntry parse it and verify its RSA signature before any
 * version comparison. Only then is the package fetched relative to the feed, hashed and matched
 * against the signed digest. The staged folder is named by version and holds the package beside
 * the entry's JSON. VerifyStaged reads that JSON back, so TryLaunchStaged needs a path laid out by
 * CheckAndStage.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace NmsLiveTrainer.WorkshopCandidate
{
    /// <summary>
    /// Reads the update feed named by the UpdateFeed setting. A feed entry counts only when its
    /// RSA-SHA256 signature over the canonical text of version, package name and package SHA-256
    /// verifies with the embedded public key. A newer package is staged with that entry beside
    /// it, and both are verified again before the package is started.
    /// </summary>
    internal static class UpdateClient
    {
        private const string FeedSetting = "UpdateFeed";
        private const string KeyResource = "NmsLiveTrainer.UpdatePublicKey";
        private const string EntryFile = "update-entry.json";
        /// <summary>
        /// This bound applies both to the feed download and inside Parse, so a staged entry file
        /// over 65536 bytes is rejected too.
        /// </summary>
        private const int MaximumFeed = 64 * 1024;
        /// <summary>
        /// 64 MiB, i.e. 67108864 bytes; Download throws once its buffered content passes this.
        /// </summary>
        private const int MaximumPackage = 64 * 1024 * 1024;
        // The splash that waits for the check cannot be cancelled, so every transfer has a limit.
        private const int FeedTimeout = 15000;
        /// <summary>
        /// Both timeouts are milliseconds, 15 s and 60 s. Download uses each both as the request
        /// timeout and as a cap on total elapsed time.
        /// </summary>
        private const int PackageTimeout = 60000;
        /// <summary>
        /// Either letter case passes; RequireHash compares ignoring case and CanonicalText
        /// lowercases, so both cases sign the same text.
        /// </summary>
        private static readonly Regex HashText = new Regex("^[0-9a-fA-F]{64}$");

        public static string CheckAndStage(Version installed, string cacheDirectory)
        {
            string feed = ConfigurationManager.AppSettings[FeedSetting];
            // No feed set means no update check.
            if (string.IsNullOrWhiteSpace(feed)) return null;
            return CheckAndStage(installed, cacheDirectory, feed);
        }

        /// <summary>
        /// Returns null when the signed version is not newer, otherwise the full path of the staged
        /// package. Parse, signature, size, hash and I/O failures all throw out of this method.
        /// </summary>
        internal static string CheckAndStage(Version installed, string cacheDirectory, string feedLocation)
        {
            Uri feed = ResolveFeed(feedLocation);
            SignedEntry entry = SignedEntry.Parse(Download(feed, MaximumFeed, FeedTimeout));
            // Parse has already verified the signature, so an unsigned or altered feed throws
            // before any version is compared.
            if (entry.Version <= installed) return null;
            byte[] package = Download(new Uri(feed, entry.Package), MaximumPackage, PackageTimeout);
            using (SHA256 sha = SHA256.Create())
                entry.RequireHash(sha.ComputeHash(package));
            // Version 2.1.0 stages into cacheDirectory/2.1.0; staging the same version again
            // overwrites the files there.
            string folder = Path.Combine(cacheDirectory, entry.Version.ToString());
            Directory.CreateDirectory(folder);
            string staged = Path.Combine(folder, entry.Package);
            File.WriteAllBytes(staged, package);
            // The entry keeps its signature, so VerifyStaged can check it again without the feed.
            File.WriteAllText(Path.Combine(folder, EntryFile), entry.ToJson());
            return staged;
        }

        /// <summary>
        /// Returns true only when verification passed and a process object came back.
        /// </summary>
        public static bool TryLaunchStaged(string stagedPath, Version installed)
        {
            try
            {
                // Verifying right before the start refuses a package changed in the cache after
                // staging.
                VerifyStaged(stagedPath, installed);
                // The package is started as a program, never handed to a file association.
                using (Process started = Process.Start(new ProcessStartInfo(stagedPath) { UseShellExecute = false }))
                    return started != null;
            }
            catch (Exception)
            {
                // Any failure leaves the installed build running.
                return false;
            }
        }

        internal static void VerifyStaged(string stagedPath, Version installed)
        {
            // The entry file is expected in the package's own folder.
            string folder = Path.GetDirectoryName(Path.GetFullPath(stagedPath));
            SignedEntry entry = SignedEntry.Parse(File.ReadAllBytes(Path.Combine(folder, EntryFile)));
            // Ordinal comparison, so a staged file renamed even by letter case is refused.
            if (!String.Equals(Path.GetFileName(stagedPath), entry.Package, StringComparison.Ordinal))
                throw new InvalidDataException("The staged update is not the package its entry names.");
            // Uses the installed version at launch time, so a staged package that is no longer
            // newer is refused.
            if (entry.Version <= installed)
                throw new InvalidDataException("The staged update is not newer than the installed build.");
            // The hash is computed from the stream, without loading the file into memory.
            using (FileStream stream = File.OpenRead(stagedPath))
            using (SHA256 sha = SHA256.Create())
                entry.RequireHash(sha.ComputeHash(stream));
        }

        private static Uri ResolveFeed(string location)
        {
            Uri uri;
            // Rooted paths become file URIs first; anything else that parses as an absolute URI,
            // such as an http address, is used unchanged.
            if (Path.IsPathRooted(location)) return new Uri(Path.GetFullPath(location));
            if (Uri.TryCreate(location, UriKind.Absolute, out uri)) return uri;
            // A relative path is read from the executable's folder.
            return new Uri(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, location));
        }

        private static byte[] Download(Uri location, int maximum, int timeout)
        {
            // WebRequest.Create chooses a handler by scheme, so file and http(s) feeds both work;
            // only HTTP requests get a ReadWriteTimeout.
            WebRequest request = WebRequest.Create(location);
            request.Timeout = timeout;
            HttpWebRequest http = request as HttpWebRequest;
            if (http != null) http.ReadWriteTimeout = timeout;
            // The stopwatch bounds the whole transfer, which the per-request timeouts do not. It
            // is checked only after each chunk arrives.
            Stopwatch clock = Stopwatch.StartNew();
            using (WebResponse response = request.GetResponse())
            using (Stream stream = response.GetResponseStream())
            using (MemoryStream content = new MemoryStream())
            {
                // Both limits are checked after a chunk is written. For example, with maximum
                // 65536, one 81920-byte read raises the length to 81920 and throws.
                byte[] buffer = new byte[81920];
                int read;
                while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    content.Write(buffer, 0, read);
                    if (content.Length > maximum)
                        throw new InvalidDataException("The update download is larger than allowed.");
                    if (clock.ElapsedMilliseconds > timeout)
                        throw new TimeoutException("The update download took too long.");
                }
                return content.ToArray();
            }
        }

        /// <summary>
        /// The key is an RSA public key in XML form read from an assembly resource; without that
        /// resource every Parse call throws.
        /// </summary>
        private static string ReadPublicKey()
        {
            // The embedded key is the public half of the stand-in key in stubs/update-feed; no
            // publisher key is in this source tree.
            using (Stream stream = typeof(UpdateClient).Assembly.GetManifestResourceStream(KeyResource))
            {
                if (stream == null) throw new InvalidDataException("The update key is missing from this release.");
                using (StreamReader reader = new StreamReader(stream)) return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// Instances come only from Parse, and the setters are private, so every entry has passed
        /// the format and signature checks.
        /// </summary>
        private sealed class SignedEntry
        {
            public Version Version { get; private set; }
            public string Package { get; private set; }
            public string Sha256 { get; private set; }
            public string Signature { get; private set; }

            /// <summary>
            /// Parses a feed entry and verifies its signature, so an entry exists only once it is
            /// signed. The package is a plain file name beside the feed.
            /// </summary>
            public static SignedEntry Parse(byte[] content)
            {
                // The bound is repeated here because Parse also reads the staged entry file from
                // disk, not only downloads.
                if (content.Length > MaximumFeed) throw new InvalidDataException("The update feed is larger than allowed.");
                Dictionary<string, object> values;
                try
                {
                    // RecursionLimit caps nesting at 8. A top-level array or plain value is not a
                    // dictionary, so values ends up null.
                    values = new JavaScriptSerializer { MaxJsonLength = MaximumFeed, RecursionLimit = 8 }
                        .DeserializeObject(Encoding.UTF8.GetString(content)) as Dictionary<string, object>;
                }
                catch (ArgumentException exception)
                {
                    throw new InvalidDataException("The update feed is not valid JSON.", exception);
                }
                catch (InvalidOperationException exception)
                {
                    throw new InvalidDataException("The update feed is not valid JSON.", exception);
                }
                if (values == null) throw new InvalidDataException("The update feed must be a JSON object.");
                Version version;
                if (!Version.TryParse(Text(values, "Version"), out version))
                    throw new InvalidDataException("The update feed names no valid version.");
                SignedEntry entry = new SignedEntry
                {
                    Version = version, Package = Text(values, "Package"),
                    Sha256 = Text(values, "Sha256"), Signature = Text(values, "Signature")
                };
                // Rejects separators, invalid file name characters and names made only of dots
                // such as "..", so the package cannot leave the feed's folder or the staging
                // folder.
                if (entry.Package.IndexOfAny(new[] { '/', '\\' }) >= 0 ||
                    entry.Package.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ||
                    entry.Package.Trim('.').Length == 0)
                    throw new InvalidDataException("The update feed must name its package by a plain file name.");
                if (!HashText.IsMatch(entry.Sha256))
                    throw new InvalidDataException("The update feed's Sha256 must be 64 hex characters.");
                byte[] signature;
                try
                {
                    signature = Convert.FromBase64String(entry.Signature);
                }
                catch (FormatException exception)
                {
                    throw new InvalidDataException("The update feed's signature is not Base64.", exception);
                }
                // The signature covers CanonicalText, not the raw JSON, so key order and
                // whitespace in the feed do not affect it.
                using (RSA rsa = RSA.Create())
                {
                    rsa.FromXmlString(ReadPublicKey());
                    if (!rsa.VerifyData(Encoding.UTF8.GetBytes(entry.CanonicalText()), signature,
                        HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                        throw new InvalidDataException("The update feed is not signed by the publisher's key.");
                }
                return entry;
            }

            public void RequireHash(byte[] hash)
            {
                // BitConverter gives uppercase hex with dashes, such as "AB-01-…"; the dashes are
                // removed and the case is ignored.
                if (!String.Equals(BitConverter.ToString(hash).Replace("-", ""), Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("The update package does not match its signed SHA-256.");
            }

            /// <summary>
            /// Only the four fields are written; VerifyStaged's Parse checks the stored signature
            /// again.
            /// </summary>
            public string ToJson()
            {
                return new JavaScriptSerializer().Serialize(new Dictionary<string, object>
                {
                    { "Version", Version.ToString() }, { "Package", Package },
                    { "Sha256", Sha256 }, { "Signature", Signature }
                });
            }

            /// <summary>
            /// For version 2.1.0 and package Setup.exe, the text is
            /// "version=2.1.0\npackage=Setup.exe\nsha256=&lt;lowercase hash&gt;\n". Any change to
            /// this format breaks every existing signature.
            /// </summary>
            private string CanonicalText()
            {
                // The signed text: one line each for version, package name and lowercase hash.
                return "version=" + Version + "\npackage=" + Package + "\nsha256=" +
                    Sha256.ToLowerInvariant() + "\n";
            }

            private static string Text(Dictionary<string, object> values, string name)
            {
                object value;
                // A missing key, a non-string value and an empty string all throw the same "needs
                // a … text" error.
                string text = values.TryGetValue(name, out value) ? value as string : null;
                if (string.IsNullOrEmpty(text)) throw new InvalidDataException("The update feed needs a " + name + " text.");
                return text;
            }
        }
    }
}
