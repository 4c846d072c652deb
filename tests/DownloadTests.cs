/*
 * Tests the installer's download step against a local HttpListener that misbehaves in a chosen
 * way, each test first calling Cleanup and then checking the returned file's bytes and the Range
 * headers the server recorded. A Server must be constructed before Download is called, because the
 * client finds it only through the LORSALOR_SETUP_BASE_URL variable its constructor sets. Download
 * builds its manifest from Body, so hash and size match the served bytes unless the server sends
 * them reversed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using Xunit;

namespace CydaRo
{
    // Download: 이어 받기, 처음부터 다시 받기, 손상된 파일 다시 받기, 취소.
    [Collection("serve")]
    public class DownloadTests
    {
        /// <summary>
        /// 300000 bytes of a repeating pattern (i * 7 truncated to a byte), so the first half
        /// written in drop mode is 150000 bytes.
        /// </summary>
        private static readonly byte[] Body = Enumerable.Range(0, 300000).Select(i => (byte)(i * 7)).ToArray();

        // 잘못 구는 서버: "drop" 은 첫 응답을 절반에서 끊고, "norange" 는 Range 를 무시하고, "other" 는 다른 바이트를 보낸다.
        private sealed class Server : IDisposable
        {
            /// <summary>
            /// The Range header of every request in arrival order, or an empty string when it is
            /// absent; tests use Count to tell how many requests reached the server.
            /// </summary>
            public readonly List<string> Ranges = new List<string>();
            private readonly HttpListener http = new HttpListener();

            public Server(string mode)
            {
                int port = Env.FreePort();
                http.Prefixes.Add("http://127.0.0.1:" + port + "/user/");
                http.Start();
                // The variable is process-wide and is not reset by Dispose, so the next Server or
                // Env.Serve call must set it again.
                Environment.SetEnvironmentVariable("LORSALOR_SETUP_BASE_URL", "http://127.0.0.1:" + port + "/user/");
                new Thread(delegate()
                {
                    // Requests are answered one at a time; once Dispose closes the listener,
                    // GetContext throws and the loop ends.
                    try { while (true) Answer(http.GetContext(), mode); }
                    catch (Exception) { }
                }) { IsBackground = true }.Start();
            }

            private void Answer(HttpListenerContext c, string mode)
            {
                string range = c.Request.Headers["Range"];
                lock (Ranges) Ranges.Add(range ?? "");
                // The reversed body has the same length, so only the hash can reveal it.
                byte[] body = mode == "other" ? Body.Reverse().ToArray() : Body;
                int from = 0;
                // Only drop mode honours Range; norange and other send the whole body with the
                // default status 200 whatever the client asks for.
                if (range != null && mode == "drop")
                {
                    // Expects the form bytes=N-: Substring(6) skips "bytes=" and the dash is
                    // trimmed, so "bytes=150000-" gives 150000.
                    from = int.Parse(range.Substring(6).TrimEnd('-'));
                    c.Response.StatusCode = 206;
                    c.Response.AddHeader("Content-Range", "bytes " + from + "-" + (Body.Length - 1) + "/" + Body.Length);
                }
                c.Response.ContentLength64 = body.Length - from;
                // Ranges.Count is 1 on the first request, so that request announces the full
                // length, sends only the first 150000 bytes and aborts.
                if (mode == "drop" && Ranges.Count == 1)
                {
                    c.Response.OutputStream.Write(body, 0, body.Length / 2);
                    c.Response.OutputStream.Flush();
                    c.Response.Abort();
                    return;
                }
                // Later requests send the rest from the resume offset, for example 150000 bytes
                // starting at 150000.
                c.Response.OutputStream.Write(body, from, body.Length - from);
                c.Response.Close();
            }

            public void Dispose()
            {
                http.Close();
            }
        }

        private static string Download()
        {
            return new Installer().Download(Env.ManifestOf(Body));
        }

        [Fact]
        public void CompleteFileIsReusedWithoutARequest()
        {
            new Installer().Cleanup();
            Directory.CreateDirectory(Env.Download);
            // A complete file with matching bytes must be returned as it is; Assert.Empty shows
            // that no request was made.
            File.WriteAllBytes(Path.Combine(Env.Download, "LorsaLor-Setup-1.2.3.exe"), Body);
            using (Server s = new Server("drop"))
            {
                Assert.Equal(Body, File.ReadAllBytes(Download()));
                Assert.Empty(s.Ranges);
            }
        }

        [Fact]
        public void DroppedConnectionIsResumedWithRange()
        {
            new Installer().Cleanup();
            using (Server s = new Server("drop"))
            {
                Assert.Equal(Body, File.ReadAllBytes(Download()));
                // Two requests: the aborted one and a resume whose offset is above zero, showing
                // the partial bytes were kept.
                Assert.Equal(2, s.Ranges.Count);
                Assert.Matches(@"^bytes=[1-9]\d*-$", s.Ranges[1]);
            }
        }

        [Fact]
        public void ServerIgnoringRangeStartsOver()
        {
            new Installer().Cleanup();
            Directory.CreateDirectory(Env.Download);
            // The 1000-byte .part file makes the client ask for bytes=1000-; the server replies
            // 200 with the whole body, and the zeros must be dropped rather than appended.
            File.WriteAllBytes(Path.Combine(Env.Download, "LorsaLor-Setup-1.2.3.exe.part"), new byte[1000]);
            using (Server s = new Server("norange"))
            {
                Assert.Equal(Body, File.ReadAllBytes(Download()));
                Assert.Equal(new[] { "bytes=1000-" }, s.Ranges);
            }
        }

        [Fact]
        public void OtherBytesAreFetchedOnceMoreThenHash()
        {
            new Installer().Cleanup();
            using (Server s = new Server("other"))
            {
                // The reversed bytes fail the hash, so the client fetches once more, gets the same
                // wrong bytes and only then fails with hash.
                Assert.Equal("hash", Env.Fails(() => Download()));
                Assert.Equal(2, s.Ranges.Count);
            }
        }

        [Fact]
        public void AbortGivesCancel()
        {
            new Installer().Cleanup();
            Installer i = new Installer();
            // Abort called before Download still makes that later Download fail with cancel.
            i.Abort();
            Assert.Equal("cancel", Env.Fails(() => i.Download(Env.ManifestOf(Body))));
        }
    }
}
