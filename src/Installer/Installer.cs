/*
 * Runs the install in three steps that callers use in order. FetchManifest downloads a small JSON
 * manifest and checks its shape, its Ed25519 signature and its version. Download pulls the setup
 * file named in that manifest into a temp folder, with resume and retry. VerifyAndRun then
 * rechecks the file's size, SHA-512, Authenticode verdict and publisher, launches it and returns
 * its exit code. User-facing failures are BootFailure exceptions, and progress goes through
 * Status. Abort may come from another thread: it sets Cancelled and aborts the request held in
 * current.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Cache;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace CydaRo
{
    // 서명된 설치 정보를 받아 설치 파일을 내려받고, 확인한 뒤 실행한다.
    internal sealed class Installer
    {
        public delegate void StatusHandler(string text, int percent);   // percent -1 은 없음

        public StatusHandler Status;
        /// <summary>
        /// This is volatile because Abort writes it from another thread while the download and
        /// retry loops read it.
        /// </summary>
        public volatile bool Cancelled;
        /// <summary>
        /// This is the latest request made through Request, kept so Abort can cut a blocked
        /// GetResponse or read. Each new request overwrites it.
        /// </summary>
        private HttpWebRequest current;
        private readonly string baseUrl;
        private readonly string publicKey;
        private readonly string tempRoot;
        private static readonly object logLock = new object();

        private const string UserAgent = "LorsaLor-Setup/1";
        /// <summary>
        /// This is the upper bound for the manifest's setupSize: 300 × 1024 × 1024 bytes.
        /// </summary>
        private const long MaxSetup = 314572800L;
        private const string MinimumVersion = BootConfig.MinVersion;

        public Installer()
        {
            // 이 PC 의 시험 서버와 그 키를 가리킬 때만 환경 변수를 쓴다.
            baseUrl = Environment.GetEnvironmentVariable("LORSALOR_SETUP_BASE_URL") ?? BootConfig.BaseUrl;
            publicKey = Environment.GetEnvironmentVariable("LORSALOR_SETUP_PUBLIC_KEY") ?? BootConfig.PublicKey;
            // Download fills this folder and Cleanup deletes it whole.
            tempRoot = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "LorsaLor-Setup");
        }

        /// <summary>
        /// Every status line is logged before it reaches the handler. Status may be null when
        /// nothing listens.
        /// </summary>
        private void Say(string text, int percent)
        {
            Log("status " + text);
            if (Status != null)
                Status(text, percent);
        }

        // 임시 폴더의 LorsaLor-Setup.log 에 한 줄 덧붙인다. 쓰지 못해도 설치는 멈추지 않는다.
        public static void Log(string line)
        {
            try
            {
                // The lock keeps appends from different threads in this process from interleaving.
                // Log failures are swallowed below.
                lock (logLock)
                    System.IO.File.AppendAllText(
                        System.IO.Path.Combine(System.IO.Path.GetTempPath(), "LorsaLor-Setup.log"),
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)
                        + " " + line + Environment.NewLine);
            }
            catch (System.IO.IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        /// <summary>
        /// The flag is set before the request is aborted, so the CheckCancel in each retry handler
        /// turns the WebException from the abort into a "cancel" failure instead of a retry.
        /// </summary>
        public void Abort()
        {
            Cancelled = true;
            HttpWebRequest r = current;
            if (r != null)
            {
                // Aborting a request that has already finished may throw. The set flag is enough,
                // so the exception is ignored.
                try { r.Abort(); }
                catch (WebException) { }
            }
        }

        private void CheckCancel()
        {
            if (Cancelled)
                throw new BootFailure("cancel", "설치를 취소했습니다.", "");
        }

        private HttpWebRequest Request(string url)
        {
            HttpWebRequest r = (HttpWebRequest)WebRequest.Create(url);
            // Redirects are not followed, so a 3xx answer reaches the callers' status checks as a
            // non-OK result and fails.
            r.AllowAutoRedirect = false;
            r.UserAgent = UserAgent;
            r.Timeout = 30000;
            r.ReadWriteTimeout = 30000;
            r.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
            current = r;
            return r;
        }

        /// <summary>
        /// Anything except an HTTP error status or a TLS/certificate failure counts as a network
        /// problem that may be retried, such as a timeout, a refused connection or a request
        /// cancelled by Abort.
        /// </summary>
        private static bool IsNetwork(WebException e)
        {
            return e.Status != WebExceptionStatus.ProtocolError
                && e.Status != WebExceptionStatus.TrustFailure
                && e.Status != WebExceptionStatus.SecureChannelFailure;
        }

        /// <summary>
        /// Maps a WebException to a BootFailure. HTTP errors give "server" with the numeric status
        /// in Detail. TLS failures give "server" with a certificate note. Anything else gives
        /// "network" with the WebExceptionStatus name. For example, a 404 on the manifest gives
        /// Detail of what plus "응답 404".
        /// </summary>
        private static BootFailure FromWeb(WebException e, string what)
        {
            if (e.Status == WebExceptionStatus.ProtocolError)
            {
                HttpWebResponse r = e.Response as HttpWebResponse;
                // A protocol error that carries no HttpWebResponse reports code 0.
                int code = r != null ? (int)r.StatusCode : 0;
                return new BootFailure("server",
                    Texts.Server,
                    what + " 응답 " + code.ToString(CultureInfo.InvariantCulture));
            }
            if (e.Status == WebExceptionStatus.TrustFailure
                || e.Status == WebExceptionStatus.SecureChannelFailure)
                return new BootFailure("server",
                    Texts.Server,
                    what + ": 보안 연결(인증서)을 확인하지 못함");
            return new BootFailure("network",
                Texts.Network,
                what + ": " + e.Status);
        }

        // 설치 정보(latest.json)를 받아 모양과 서명을 확인한다.
        public Manifest FetchManifest()
        {
            Say("설치 정보를 확인하는 중입니다", -1);
            string body = null;
            // There are at most three attempts. Success leaves the loop through the break with
            // body set; every other exit is a throw.
            for (int attempt = 1; ; attempt++)
            {
                CheckCancel();
                try
                {
                    // 항상 새로 받는다. 캐시에 남은 옛 설치 정보를 최신으로 보지 않는다.
                    HttpWebRequest r = Request(baseUrl + "latest.json");
                    using (HttpWebResponse resp = (HttpWebResponse)r.GetResponse())
                    {
                        // Only 200 is accepted. A BootFailure thrown here is not one of the caught
                        // types, so it is not retried.
                        if (resp.StatusCode != HttpStatusCode.OK)
                            throw new BootFailure("server",
                                Texts.Server,
                                "설치 정보 응답 " + ((int)resp.StatusCode).ToString(CultureInfo.InvariantCulture));
                        using (var stream = resp.GetResponseStream())
                        using (var ms = new System.IO.MemoryStream())
                        {
                            byte[] buf = new byte[8192];
                            int n;
                            while ((n = stream.Read(buf, 0, buf.Length)) > 0)
                            {
                                ms.Write(buf, 0, n);
                                // The cap is checked after each 8 KiB chunk, so reading stops just
                                // past 64 KiB instead of pulling an oversized body to its end.
                                if (ms.Length > 64 * 1024)
                                    throw new BootFailure("server",
                                        Texts.Server,
                                        "설치 정보가 너무 큼");
                            }
                            // The strict decoder throws on invalid UTF-8 instead of substituting
                            // characters. The catch below reports that as a malformed manifest.
                            body = new UTF8Encoding(false, true).GetString(ms.ToArray());
                        }
                    }
                    break;
                }
                catch (WebException w)
                {
                    // Checking cancel first keeps an exception caused by Abort from being reported
                    // as a network failure.
                    CheckCancel();
                    HttpWebResponse hr = w.Response as HttpWebResponse;
                    // Only network-level failures and 5xx answers are retried; a 4xx or TLS
                    // failure fails at once. For example, two 503s followed by success sleep 1.5 s
                    // and then 3 s, while a third 503 throws.
                    bool transient = IsNetwork(w)
                        || (hr != null && (int)hr.StatusCode >= 500);
                    if (!transient || attempt >= 3)
                        throw FromWeb(w, "설치 정보");
                    System.Threading.Thread.Sleep(1500 * attempt);
                }
                catch (DecoderFallbackException)
                {
                    throw new BootFailure("server",
                        Texts.Server,
                        "설치 정보 글자 모양이 올바르지 않음");
                }
                catch (System.IO.IOException x)
                {
                    // An IOException here is a connection dropped mid-read, and it gets the same
                    // three attempts.
                    CheckCancel();
                    if (attempt >= 3)
                        throw new BootFailure("network",
                            Texts.Network,
                            "설치 정보: " + x.Message);
                    System.Threading.Thread.Sleep(1500 * attempt);
                }
            }

            // Parse throws on any shape or signature problem, so the version checks below only see
            // signed values.
            Manifest m = Parse(body);
            // null means no matching uninstall entry, and then only the minimum-version floor
            // applies.
            string installed = InstalledVersion();
            Log("manifest " + m.Version + " installed " + (installed ?? "none"));
            // 이 파일이 받아들이는 가장 낮은 버전보다 옛날이면 설치하지 않는다.
            if (Versions.Compare(m.Version, MinimumVersion) < 0)
                throw new BootFailure("floor",
                    Texts.Server,
                    "설치 정보의 버전(" + m.Version + ")이 이 설치기가 받는 가장 낮은 버전("
                    + MinimumVersion + ")보다 낮음");
            // 서버에 버전이 낮은 설치 정보가 놓이거나 지연 공격으로 옛 설치 정보가 도착해도, 설치된 버전보다 옛날로는 바꾸지 않는다.
            if (installed != null && Versions.Compare(m.Version, installed) < 0)
                throw new BootFailure("rollback",
                    "받은 설치 정보의 버전(" + m.Version + ")이 이 PC 에 설치된 버전("
                    + installed + ")보다 낮아 설치하지 않았습니다. 잠시 뒤 다시 실행하세요.",
                    "옛 설치 정보");
            return m;
        }

        /// <summary>
        /// Only a bare file name with the fixed prefix, three numeric parts and .exe passes. The
        /// name therefore carries no path separators into the URL or the temp path.
        /// </summary>
        private static readonly Regex SetupRe =
            new Regex(@"^LorsaLor-Setup-\d{1,5}\.\d{1,5}\.\d{1,5}\.exe$");
        /// <summary>
        /// This checks the base64 alphabet with at most two padding characters. Decoded length is
        /// checked separately.
        /// </summary>
        private static readonly Regex B64Re = new Regex(@"^[A-Za-z0-9+/]+={0,2}$");

        /// <summary>
        /// Returns null both for a missing key and for a value that is not a JSON string, so
        /// numbers and objects count as absent.
        /// </summary>
        private static string Str(System.Collections.Generic.Dictionary<string, object> o, string key)
        {
            object v;
            if (!o.TryGetValue(key, out v))
                return null;
            return v as string;
        }

        private Manifest Parse(string body)
        {
            System.Collections.Generic.Dictionary<string, object> d;
            try
            {
                JavaScriptSerializer ser = new JavaScriptSerializer { MaxJsonLength = 64 * 1024 };
                // A top-level array or scalar casts to null, and so does a failed parse through
                // the catches. Both end in the shape failure below.
                d = ser.DeserializeObject(body) as System.Collections.Generic.Dictionary<string, object>;
            }
            catch (ArgumentException)
            {
                d = null;
            }
            catch (InvalidOperationException)
            {
                d = null;
            }
            if (d == null)
                throw new BootFailure("server",
                    Texts.Server,
                    "설치 정보 모양이 올바르지 않음");

            string edition = Str(d, "edition");
            string version = Str(d, "version");
            string setup = Str(d, "setup");
            string sha = Str(d, "setupSha512");
            string min = Str(d, "minVersion");
            // minVersion 이 없거나 너무 길면 자기 버전으로 본다.
            if (string.IsNullOrEmpty(min) || min.Length > 20)
                min = version;
            long size = -1;
            object so;
            if (d.TryGetValue("setupSize", out so))
            {
                // Only int or long are taken as whole numbers. Any other type leaves size at -1,
                // which the check below rejects.
                if (so is int || so is long)
                    size = Convert.ToInt64(so, CultureInfo.InvariantCulture);
            }

            // Every field must be present and well formed. In addition, setup must equal the
            // prefix plus version plus .exe, which ties the file name to the signed version.
            if (edition != "user"
                || version == null || !Versions.Re.IsMatch(version)
                || min == null || !Versions.Re.IsMatch(min)
                || setup == null || !SetupRe.IsMatch(setup)
                || setup != "LorsaLor-Setup-" + version + ".exe"
                || sha == null || sha.Length > 200 || !B64Re.IsMatch(sha)
                || size <= 0 || size > MaxSetup)
                throw new BootFailure("server",
                    Texts.Server,
                    "설치 정보 모양이 올바르지 않음");

            byte[] hash;
            try { hash = Convert.FromBase64String(sha); }
            catch (FormatException) { hash = null; }
            // 64 bytes is the SHA-512 digest length. Any other decoded length is rejected before
            // the signature is checked.
            if (hash == null || hash.Length != 64)
                throw new BootFailure("server",
                    Texts.Server,
                    "설치 정보의 해시 모양이 올바르지 않음");

            // 서명: currentKeySignature 를 우선하고, 없을 때만 signature 를 쓴다.
            string sig = Str(d, "currentKeySignature");
            if (string.IsNullOrEmpty(sig))
                sig = Str(d, "signature");
            byte[] sigBytes = null;
            // A signature longer than 400 characters is never decoded, so it fails exactly like a
            // missing one.
            if (sig != null && sig.Length <= 400)
            {
                try { sigBytes = Convert.FromBase64String(sig); }
                catch (FormatException) { sigBytes = null; }
            }
            // The signed text is rebuilt from the parsed fields, joined by \n in a fixed order
            // behind a fixed tag and the edition. Any change in a field or in this order makes the
            // signature fail.
            string signed = "lorsalor-update-v1\nuser\n" + version + "\n" + setup + "\n"
                + sha + "\n" + size.ToString(CultureInfo.InvariantCulture) + "\n" + min;
            if (sigBytes == null || !Ed25519.Verify(
                    Convert.FromBase64String(publicKey),
                    Encoding.UTF8.GetBytes(signed), sigBytes))
                throw new BootFailure("signature",
                    Texts.Server,
                    "설치 정보의 서명이 맞지 않음");

            // Only the fields that Download and VerifyAndRun use are carried on.
            return new Manifest
            {
                Version = version,
                Setup = setup,
                Sha512 = sha,
                Size = size,
            };
        }

        // 설치된 버전. 이 사용자(HKCU)의 제거 목록에서 가장 높은 버전을 찾는다.
        public static string InstalledVersion()
        {
            string found = null;
            try
            {
                // Only the current user's uninstall entries are read, so an install registered
                // machine-wide is not seen here.
                using (RegistryKey root = Registry.CurrentUser.OpenSubKey(
                    @"Software\Microsoft\Windows\CurrentVersion\Uninstall"))
                {
                    if (root == null)
                        return null;
                    Regex rx = new Regex(@"^LorsaLor \d{1,5}\.\d{1,5}\.\d{1,5}$");
                    foreach (string name in root.GetSubKeyNames())
                    {
                        using (RegistryKey k = root.OpenSubKey(name))
                        {
                            if (k == null)
                                continue;
                            string disp = k.GetValue("DisplayName") as string;
                            string vers = k.GetValue("DisplayVersion") as string;
                            // Keeps the highest valid DisplayVersion. For example, entries 1.9.0
                            // and 1.10.0 give 1.10.0, because the parts compare as integers.
                            if (disp != null && vers != null
                                && rx.IsMatch(disp) && Versions.Re.IsMatch(vers)
                                && (found == null || Versions.Compare(vers, found) > 0))
                                found = vers;
                        }
                    }
                }
            }
            catch (System.Security.SecurityException) { }
            catch (UnauthorizedAccessException) { }
            // On an access error the loop stops, and whatever was found before it, possibly null,
            // is returned.
            return found;
        }

        private string Folder()
        {
            // CreateDirectory does nothing when the folder exists. Its IOException or
            // UnauthorizedAccessException is mapped to "save" by Download.
            System.IO.Directory.CreateDirectory(tempRoot);
            return tempRoot;
        }

        // 설치 파일을 받는다. 끊기면 이어서 받고, 틀리면 지우고 다시 받는다.
        public string Download(Manifest m)
        {
            string dir;
            try { dir = Folder(); }
            catch (System.IO.IOException e)
            {
                throw new BootFailure("save",
                    Texts.Save,
                    e.Message);
            }
            catch (UnauthorizedAccessException e)
            {
                throw new BootFailure("save",
                    Texts.Save,
                    e.Message);
            }

            string file = System.IO.Path.Combine(dir, m.Setup);
            // .part holds the download in progress and is renamed to file only after its hash
            // matched. A file with the right size is returned without hashing, because
            // VerifyAndRun hashes it and deletes it on mismatch.
            string part = file + ".part";

            // 받아 둔 파일이 있으면 확인만 한다.
            if (System.IO.File.Exists(file)
                && new System.IO.FileInfo(file).Length == m.Size)
                return file;

            // 작은 불안정과 짧은 손상은 스스로 복구한다. 보안 연결 실패(위조 연결)는
            // 다시 시도하지 않고 여기서 실패로 돌려서 설치로 넘어가지 않는다.
            for (int round = 1; round <= 2; round++)
            {
                // The inner loop makes up to five Fetch attempts, each resuming from what .part
                // already holds. The outer round repeats the whole download once after a hash
                // mismatch.
                for (int attempt = 1; ; attempt++)
                {
                    CheckCancel();
                    try { Fetch(m, part); break; }
                    catch (WebException w)
                    {
                        CheckCancel();
                        HttpWebResponse hr = w.Response as HttpWebResponse;
                        bool transient = IsNetwork(w)
                            || (hr != null && (int)hr.StatusCode >= 500);
                        if (!transient || attempt >= 5)
                            throw FromWeb(w, "설치 파일");
                        Log("retry " + attempt.ToString(CultureInfo.InvariantCulture)
                            + " " + w.Status);
                        Say("연결이 끊겨 이어서 받습니다("
                            + attempt.ToString(CultureInfo.InvariantCulture) + "번째 다시 시도)", -1);
                        // The waits grow to 2, 4, 6 and 8 seconds, and the fifth transient failure
                        // throws.
                        System.Threading.Thread.Sleep(2000 * attempt);
                    }
                    catch (System.IO.IOException x)
                    {
                        CheckCancel();
                        if (attempt >= 5)
                            throw new BootFailure("network",
                                Texts.Network,
                                "설치 파일: " + x.Message);
                        Log("retry " + attempt.ToString(CultureInfo.InvariantCulture) + " io");
                        System.Threading.Thread.Sleep(2000 * attempt);
                    }
                }

                Say("설치 파일을 확인하는 중입니다", -1);
                // Both size and SHA-512 must match the manifest before the rename. The digests are
                // compared as exact base64 strings.
                if (new System.IO.FileInfo(part).Length == m.Size
                    && HashOf(part) == m.Sha512)
                {
                    // File.Move fails when the target exists, so a leftover file with the wrong
                    // size is removed first.
                    if (System.IO.File.Exists(file))
                        System.IO.File.Delete(file);
                    System.IO.File.Move(part, file);
                    return file;
                }

                Log("damaged round " + round.ToString(CultureInfo.InvariantCulture));
                // A damaged part is deleted so the next round starts from zero instead of resuming
                // onto bad bytes.
                TryDelete(part);
                if (round == 1)
                    Say(Texts.Damaged, -1);
            }
            throw new BootFailure("hash",
                Texts.DamagedAgain,
                "받은 설치 파일이 서명된 설치 정보와 다름");
        }

        private void Fetch(Manifest m, string part)
        {
            // 받아 둔 조각만큼 HTTP Range 로 이어 받고, 서버가 따르지 않으면 .part 를 처음부터 새로 받는다.
            long have = System.IO.File.Exists(part)
                ? new System.IO.FileInfo(part).Length : 0L;
            // A part longer than the expected size cannot be a prefix of the file, so it is
            // dropped.
            if (have > m.Size)
            {
                TryDelete(part);
                have = 0;
            }
            // If the part is already complete, Fetch returns and Download goes straight to hashing
            // it.
            if (have == m.Size)
                return;

            HttpWebRequest r = Request(baseUrl + m.Setup);
            if (have > 0)
            {
                // For example, with 1,000,000 bytes on disk the request asks for everything from
                // offset 1000000 on.
                r.AddRange(have);
                Log("resume " + have.ToString(CultureInfo.InvariantCulture));
            }

            using (HttpWebResponse resp = (HttpWebResponse)r.GetResponse())
            {
                // Appending requires three things: a range was requested, the answer is 206, and
                // Content-Range starts exactly at our offset. Otherwise the response is treated as
                // the whole file, and .part is recreated.
                bool append = have > 0 && resp.StatusCode == HttpStatusCode.PartialContent;
                if (append)
                {
                    string cr = resp.Headers["Content-Range"] ?? "";
                    if (!cr.StartsWith("bytes " + have.ToString(CultureInfo.InvariantCulture) + "-",
                            StringComparison.Ordinal))
                        append = false;
                }
                if (!append)
                {
                    // Outside appending, only 200 is accepted. This includes a 206 that starts at
                    // another offset.
                    if (resp.StatusCode != HttpStatusCode.OK)
                        throw new BootFailure("server",
                            Texts.Server,
                            "설치 파일 응답 "
                            + ((int)resp.StatusCode).ToString(CultureInfo.InvariantCulture));
                    have = 0;
                }

                // 응답 크기가 설치 정보와 맞지 않으면 받아 둔 조각을 지우고 실패로 돌린다.
                if (resp.ContentLength >= 0 && have + resp.ContentLength != m.Size)
                {
                    TryDelete(part);
                    throw new BootFailure("hash",
                        Texts.DamagedAgain,
                        "설치 파일 크기가 설치 정보와 다름");
                }

                using (var stream = resp.GetResponseStream())
                using (var file = new System.IO.FileStream(part,
                    append ? System.IO.FileMode.Append : System.IO.FileMode.Create,
                    System.IO.FileAccess.Write, System.IO.FileShare.None))
                {
                    byte[] buf = new byte[81920];
                    long got = have;
                    int n, last = -1;
                    while ((n = stream.Read(buf, 0, buf.Length)) > 0)
                    {
                        CheckCancel();
                        got += n;
                        // The overrun is checked before writing, so no byte past the expected size
                        // reaches .part.
                        if (got > m.Size)
                            throw new BootFailure("hash",
                                Texts.DamagedAgain,
                                "설치 파일이 설치 정보보다 큼");
                        file.Write(buf, 0, n);
                        // The percentage counts resumed bytes too, and Status fires only when the
                        // whole number changes. For example, 157,286,400 of 314,572,800 gives 50.
                        int pct = (int)(got * 100 / m.Size);
                        if (pct != last)
                        {
                            last = pct;
                            Say("설치 파일을 받는 중입니다 ("
                                + Mb(got) + " / " + Mb(m.Size) + ")", pct);
                        }
                    }
                    // A short stream is thrown as IOException so Download retries. The next Fetch
                    // then resumes from the bytes already written.
                    if (got != m.Size)
                        throw new System.IO.IOException("연결이 중간에 끊김");
                }
            }
        }

        private static string Mb(long n)
        {
            // For example, 1,572,864 bytes gives "1.5MB".
            return (n / (1024.0 * 1024.0)).ToString("0.0", CultureInfo.InvariantCulture) + "MB";
        }

        private static string HashOf(string file)
        {
            using (var s = new System.IO.FileStream(file, System.IO.FileMode.Open,
                System.IO.FileAccess.Read, System.IO.FileShare.Read))
                return HashOf(s);
        }

        private static string HashOf(System.IO.Stream s)
        {
            using (SHA512 h = new SHA512CryptoServiceProvider())
                return Convert.ToBase64String(h.ComputeHash(s));
        }

        private static void TryDelete(string f)
        {
            try { if (System.IO.File.Exists(f)) System.IO.File.Delete(f); }
            catch (System.IO.IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        // 확인하고 실행한다. 전자서명·해시가 맞지 않으면 실행하지 않는다.
        public int VerifyAndRun(Manifest m, string file)
        {
            // 확인에 쓴 자리 그대로 읽는다. 대조한 뒤 다시 열면 그 사이 바꾼 파일을 실행하게 된다.
            using (var fs = new System.IO.FileStream(file, System.IO.FileMode.Open,
                System.IO.FileAccess.Read, System.IO.FileShare.Read))
            {
                Say("설치 파일을 확인하는 중입니다", -1);
                // The hash is read from fs, which stays open with read-only sharing until Run
                // returns. Writers are therefore shut out through the signature checks and the
                // whole install.
                if (fs.Length != m.Size || HashOf(fs) != m.Sha512)
                {
                    // The handle is closed before the delete, because the open stream would block
                    // it.
                    fs.Dispose();
                    TryDelete(file);
                    throw new BootFailure("hash",
                        Texts.DamagedAgain,
                        "받은 설치 파일이 서명된 설치 정보와 다름");
                }

                // Verify and Signer open the file by path, which the read sharing on fs allows.
                int hr = Authenticode.Verify(file);
                string[] signer = Authenticode.Signer(file);
                Log("authenticode " + hr.ToString("X8", CultureInfo.InvariantCulture)
                    + " " + (signer != null ? signer[0] + " / " + signer[1] : "(none)"));
                // A non-zero verdict and an unreadable signer both fail, and the detail says which
                // one happened.
                if (hr != 0 || signer == null)
                    throw new BootFailure("authenticode",
                        Texts.NotTrusted,
                        signer == null
                            ? "서명 없음"
                            : "서명이 유효하지 않음(0x" + hr.ToString("X8", CultureInfo.InvariantCulture) + ")");
                // 서명만 유효하다고 다 같은 게 아니다. 정해진 게시자와 나라만 통과시킨다.
                if (signer[0] != BootConfig.Publisher || signer[1] != BootConfig.PublisherCountry)
                    throw new BootFailure("publisher",
                        Texts.NotTrusted,
                        "게시자가 다름: " + signer[0]);

                CheckCancel();
                Say("설치를 시작합니다. 설치 창이 끝날 때까지 기다려 주세요", 100);
                return Run(file);
            }
        }

        private int Run(string file)
        {
            // With UseShellExecute off, the file is started directly, using the temp folder as its
            // working directory.
            ProcessStartInfo psi = new ProcessStartInfo(file);
            psi.UseShellExecute = false;
            psi.WorkingDirectory = System.IO.Path.GetDirectoryName(file);
            Process p;
            try { p = Process.Start(psi); }
            catch (System.ComponentModel.Win32Exception e)
            {
                throw new BootFailure("launch",
                    Texts.Launch,
                    e.Message);
            }
            if (p == null)
                throw new BootFailure("launch",
                    Texts.Launch, "");
            int code;
            using (p)
            {
                // Blocks until the setup process exits, and its exit code goes back through
                // VerifyAndRun.
                p.WaitForExit();
                code = p.ExitCode;
            }
            return code;
        }

        public void Cleanup()
        {
            // Deletes the whole temp folder, including any leftover .part. Errors are swallowed.
            try { if (System.IO.Directory.Exists(tempRoot)) System.IO.Directory.Delete(tempRoot, true); }
            catch (System.IO.IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }
}
