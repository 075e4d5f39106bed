/*
 * Self-tests for the online setup downloader that run without network access. Each case hands
 * OnlineDownload a HttpClient built on an in-process Handler that returns a canned response or
 * throws, so success, tampering, length and hash mismatches, retries, redirects, URL checks and
 * cancellation can be driven on purpose. Both entry points write a results.txt report into the
 * output folder and return 0 on pass or 1 on the first failure. The optional UnknownLengthContent
 * class supplies bodies with no computable length, so size checks cannot rely on a Content-Length
 * header.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
namespace Oto.OnlineSetup
{
    internal static class OnlineTests
    {
        /// <summary>
        /// Streams a real local file through FetchAsync as if it were the pinned download, then
        /// re-verifies the written copy. The handler copies the incoming request into
        /// RequestMessage, so the response reports the same URI that was requested; total keeps the
        /// last progress value and must equal the pinned size.
        /// </summary>
        internal static int VerifyLocalDownload(string source, string output)
        {
            Directory.CreateDirectory(output);
            try
            {
                long total = 0;
                string destination = Path.Combine(output, "verified-offline-installer.exe");
                using (var client = new HttpClient(new Handler((request, token) =>
                    Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { RequestMessage = request, Content = new StreamContent(File.OpenRead(source)) }))))
                {
                    OnlineDownload.FetchAsync(client, new Uri(OnlineInfo.Url), destination, OnlineInfo.Size, OnlineInfo.Sha256,
                        (done, size) => total = done, CancellationToken.None).GetAwaiter().GetResult();
                }
                OnlineDownload.Verify(destination, OnlineInfo.Size, OnlineInfo.Sha256);
                if (total != OnlineInfo.Size) throw new Exception("full payload progress mismatch");
                File.WriteAllText(Path.Combine(output, "results.txt"), "PASS actual full offline installer streamed through online downloader: " + total + " bytes; exact pinned SHA256. Transport is a local HTTP handler; no public HTTPS, installer execution or installation.");
                return 0;
            }
            catch (Exception exception)
            {
                // Only the exception type name is recorded here, unlike Run, which records the
                // full exception text.
                File.WriteAllText(Path.Combine(output, "results.txt"), "FAIL " + exception.GetType().Name);
                return 1;
            }
        }

        internal static int Run(string output)
        {
            Directory.CreateDirectory(output);
            var results = new List<string>();
            try
            {
                byte[] bytes = Encoding.UTF8.GetBytes("Synthetic installer bytes; never executed.");
                // The test expects this architecture code on build 10.0.19041 to be accepted,
                // while the codes below on a newer build and the same code on build 17763 are
                // rejected.
                if (!OnlinePlatform.Accept(9, new Version(10, 0, 19041))) throw new Exception("x64 platform");
                results.Add("PASS native x64 Windows minimum accepted");
                foreach (ushort architecture in new ushort[] { 0, 12 })
                {
                    if (OnlinePlatform.Accept(architecture, new Version(10, 0, 22631))) throw new Exception("wrong architecture");
                    results.Add("PASS unsupported native architecture " + architecture);
                }
                if (OnlinePlatform.Accept(9, new Version(10, 0, 17763))) throw new Exception("minimum OS");
                results.Add("PASS older Windows build rejected before download");
                string hash;
                // BitConverter produces pairs such as "AB-CD"; stripping the dashes gives an
                // uppercase 64-character hex digest in the form that FetchAsync and Verify are
                // given.
                using (var sha = SHA256.Create()) hash = BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "");
                Uri uri = new Uri("https://setup.example/downloads/OBSABEX-OTO-Setup-x64-20261011-104936-27c39aeb.exe");
                int counter = 0;
                // Counts a case as passed only if the call fails with one of the four listed
                // exception types. A normal return, or any other exception, escapes to the outer
                // catch and fails the whole run.
                Action<Func<Task>, string> rejects = (action, label) =>
                {
                    try { action().GetAwaiter().GetResult(); } catch (Exception exception) when (exception is InvalidDataException || exception is HttpRequestException || exception is OperationCanceledException || exception is IOException) { results.Add("PASS " + label); return; }
                    throw new Exception(label);
                };
                // Every request made through a client from this factory gets the same response
                // object back, so each case builds its own client.
                Func<HttpResponseMessage, HttpClient> clientFactory = response => new HttpClient(new Handler((request, cancellation) => Task.FromResult(response)));
                // Each call increments counter, so every case writes to a fresh attempt-N.bin and
                // no leftover file from an earlier case can satisfy a later one.
                Func<string> path = () => Path.Combine(output, "attempt-" + (++counter) + ".bin");
                using (HttpClient good = clientFactory(new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(bytes) }))
                {
                    long done = 0;
                    var destination = path();
                    // The callback also checks that the reported total is the expected length on
                    // every call.
                    OnlineDownload.FetchAsync(good, uri, destination, bytes.Length, hash, (d, t) => { done = d; if (t != bytes.Length) throw new Exception("total"); }, CancellationToken.None).GetAwaiter().GetResult();
                    OnlineDownload.Verify(destination, bytes.Length, hash);
                    if (done != bytes.Length) throw new Exception("progress");
                    results.Add("PASS exact bytes/hash/progress verified, inert bytes not executed");

                    // Overwrites the verified file so both its length and its content differ, and
                    // Verify must then reject it.
                    File.WriteAllText(destination, "tamper");
                    rejects(() => { OnlineDownload.Verify(destination, bytes.Length, hash); return Task.CompletedTask; }, "tamper before execute");
                }
                using (var http = clientFactory(new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(bytes) }))
                    rejects(() => OnlineDownload.FetchAsync(http, uri, path(), bytes.Length, new string('a', 64), (_, __) => { }, CancellationToken.None), "bad hash");
                using (var http = clientFactory(new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(bytes) }))
                    rejects(() => OnlineDownload.FetchAsync(http, uri, path(), bytes.Length + 1, hash, (_, __) => { }, CancellationToken.None), "wrong advertised length");
                using (var http = clientFactory(new HttpResponseMessage(HttpStatusCode.OK) { Content = new UnknownLengthContent(bytes) }))
                    rejects(() => OnlineDownload.FetchAsync(http, uri, path(), bytes.Length + 1, hash, (_, __) => { }, CancellationToken.None), "truncated chunked payload");
                using (var http = clientFactory(new HttpResponseMessage(HttpStatusCode.OK) { Content = new UnknownLengthContent(bytes) }))
                    rejects(() => OnlineDownload.FetchAsync(http, uri, path(), bytes.Length - 1, hash, (_, __) => { }, CancellationToken.None), "oversized chunked payload");

                int attempts = 0;
                // The first call throws straight out of SendAsync and every later call succeeds;
                // attempts equal to 2 proves exactly one retry happened.
                using (var http = new HttpClient(new Handler((request, token) => ++attempts == 1 ? throw new HttpRequestException("transient") : Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(bytes) }))))
                {
                    OnlineDownload.FetchAsync(http, uri, path(), bytes.Length, hash, (_, __) => { }, CancellationToken.None).GetAwaiter().GetResult();
                    if (attempts != 2) throw new Exception("retry count");
                    results.Add("PASS transient failure succeeds on exactly one bounded retry");
                }
                using (var http = clientFactory(new HttpResponseMessage(HttpStatusCode.Found) { Content = new ByteArrayContent(bytes) }))
                    rejects(() => OnlineDownload.FetchAsync(http, uri, path(), bytes.Length, hash, (_, __) => { }, CancellationToken.None), "redirect");
                using (var http = clientFactory(new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(bytes), RequestMessage = new HttpRequestMessage(HttpMethod.Get, "https://evil.invalid/setup.exe") }))
                    rejects(() => OnlineDownload.FetchAsync(http, uri, path(), bytes.Length, hash, (_, __) => { }, CancellationToken.None), "cross-origin final URI");
                // Every attempt fails, so any retry loop has to give up and surface an error
                // within a bounded number of tries.
                using (var http = new HttpClient(new Handler((request, cancellation) => { throw new HttpRequestException("offline"); })))
                    rejects(() => OnlineDownload.FetchAsync(http, uri, path(), bytes.Length, hash, (_, __) => { }, CancellationToken.None), "offline bounded retry");
                using (var http = clientFactory(new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(bytes) }))
                    foreach (string bad in new[] { "http://setup.example/downloads/OBSABEX-OTO-Setup-x64-a.exe", "https://evil.invalid/downloads/OBSABEX-OTO-Setup-x64-a.exe", uri + "?id=user", "https://setup.example:444/downloads/OBSABEX-OTO-Setup-x64-a.exe" })
                        rejects(() => OnlineDownload.FetchAsync(http, new Uri(bad), path(), bytes.Length, hash, (_, __) => { }, CancellationToken.None), "URL allowlist " + counter);
                using (var source = new CancellationTokenSource())
                using (var http = clientFactory(new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(bytes) }))
                {
                    // The token is already cancelled, and Handler checks it first, so no response
                    // is ever produced.
                    source.Cancel();
                    rejects(() => OnlineDownload.FetchAsync(http, uri, path(), bytes.Length, hash, (_, __) => { }, source.Token), "cancel before request");
                }
                using (var source = new CancellationTokenSource())
                using (var http = clientFactory(new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(bytes) }))
                    rejects(() => OnlineDownload.FetchAsync(http, uri, path(), bytes.Length, hash, (_, __) => source.Cancel(), source.Token), "cancel after final byte before execute");
                // Major version 4 identifies the .NET Framework 4 runtime.
                if (Environment.Version.Major != 4) throw new Exception("Not Framework CLR4");
                results.Add("PASS Framework CLR4 bootstrap; no .NET10 dependency");
                // Any manifest resource at all fails this check.
                if (System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceNames().Length != 0)
                    throw new Exception("Unexpected embedded payload");
                results.Add("PASS thin executable contains no embedded full application payload");
                File.WriteAllLines(Path.Combine(output, "results.txt"), results);
                return 0;
            }
            catch (Exception exception)
            {
                // Passes recorded so far are kept, followed by the full exception text.
                results.Add("FAIL " + exception);
                File.WriteAllLines(Path.Combine(output, "results.txt"), results);
                return 1;
            }
        }
        /// <summary>
        /// A fake HTTP transport that never touches the network and delegates each request to the
        /// supplied function.
        /// </summary>
        private sealed class Handler : HttpMessageHandler
        {
            private readonly Func<HttpRequestMessage, CancellationToken, Task<HttpResponseMessage>> response;
            internal Handler(Func<HttpRequestMessage, CancellationToken, Task<HttpResponseMessage>> response) { this.response = response; }
            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                // Checking the token before delegating makes an already-cancelled token fail the
                // same way for every case.
                cancellationToken.ThrowIfCancellationRequested();
                return response(request, cancellationToken);
            }
        }
        /// <summary>
        /// HttpContent whose TryComputeLength returns false, so no Content-Length is known and
        /// readers must count the bytes themselves.
        /// </summary>
        private sealed class UnknownLengthContent : HttpContent
        {
            private readonly byte[] bytes;
            internal UnknownLengthContent(byte[] bytes) { this.bytes = bytes; }
            protected override bool TryComputeLength(out long length) { length = 0; return false; }
            protected override Task SerializeToStreamAsync(Stream stream, TransportContext context) { return stream.WriteAsync(bytes, 0, bytes.Length); }
            protected override Task<Stream> CreateContentReadStreamAsync() { return Task.FromResult<Stream>(new MemoryStream(bytes)); }
        }
    }
}
