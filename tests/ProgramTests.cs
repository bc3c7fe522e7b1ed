/*
 * Runs the built mal2zip executable as a child process inside a temporary folder and checks its
 * standard output and the zip files it leaves there. xUnit builds a new instance for each test, so
 * every Fact gets its own empty folder, which Dispose removes afterwards. The helpers write input
 * files and pass them as file: URIs, compute lowercase hex MD5 sums and read entries back from the
 * produced zip with SharpZipLib. One test also serves a download from a loopback HttpListener.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using ICSharpCode.SharpZipLib.Zip;
using Xunit;

namespace malget.Tests
{
    // Runs the built mal2zip as a child process in a fresh temporary working folder, as a user would.
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// The folder is created when the instance is built, so zip names such as trojan.exe.zip
        /// never collide with another test's output.
        /// </summary>
        readonly string dir = Directory.CreateTempSubdirectory("mal2zip-").FullName;

        /// <summary>
        /// The delete is recursive because the folder still holds both the inputs and the zips the
        /// program wrote.
        /// </summary>
        public void Dispose() => Directory.Delete(dir, true);

        /// <summary>
        /// Returns the raw stdout bytes so that binary output from -d can be compared exactly.
        /// Stdin and stderr are not redirected.
        /// </summary>
        byte[] RunBytes(params string[] args)
        {
            var info = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "mal2zip"))
            {
                WorkingDirectory = dir,
                RedirectStandardOutput = true,
            };
            foreach (string arg in args)
                info.ArgumentList.Add(arg);
            using var process = Process.Start(info);
            var stdout = new MemoryStream();
            // Stdout is read to the end before WaitForExit so that the child cannot block on a
            // full pipe buffer.
            process.StandardOutput.BaseStream.CopyTo(stdout);
            process.WaitForExit();
            return stdout.ToArray();
        }

        string Run(params string[] args) => Encoding.UTF8.GetString(RunBytes(args));

        // Writes a file into the working folder and returns its file: URI.
        string WriteFile(string name, byte[] bytes)
        {
            string path = Path.Combine(dir, name);
            File.WriteAllBytes(path, bytes);
            // An absolute file: URI lets local files go through the same URI handling as HTTP
            // downloads.
            return new Uri(path).AbsoluteUri;
        }

        /// <summary>
        /// Lowercase hex matches the format that md5sum.txt and the -m output are expected to use.
        /// </summary>
        static string Md5(byte[] bytes) => Convert.ToHexString(MD5.HashData(bytes)).ToLowerInvariant();

        static string ReadEntry(ZipFile zip, string name) => Encoding.ASCII.GetString(ReadEntryBytes(zip, name));

        static byte[] ReadEntryBytes(ZipFile zip, string name)
        {
            var bytes = new MemoryStream();
            // GetInputStream decrypts with the current zip.Password, so reading with the wrong
            // password throws.
            zip.GetInputStream(zip.GetEntry(name)).CopyTo(bytes);
            return bytes.ToArray();
        }

        [Fact]
        public void NoArgumentsShowsHelpAndVersionFlagShowsVersion()
        {
            Assert.Contains("Syntax: mal2zip [-n] [-p password]", Run());
            Assert.Equal("0.1", Run("-v").Trim());
        }

        [Fact]
        public async Task ZipHoldsFileAndHttpDownloadsWithChecksumsAndLog()
        {
            byte[] local = { 0x4d, 0x5a, 0x00, 0xff, 0x10 };
            byte[] remote = Encoding.ASCII.GetBytes("served over http");

            // Binding to port 0 makes the OS pick a free port. The probe is then stopped so that
            // HttpListener can bind that same port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            using var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            // Answers exactly one request, so the test depends on the program fetching the HTTP
            // URI once.
            Task serve = Task.Run(async () =>
            {
                var context = await listener.GetContextAsync();
                await context.Response.OutputStream.WriteAsync(remote);
                context.Response.Close();
            });

            string output = Run("-p", "secret", "-f", "bundle", WriteFile("local.bin", local), $"http://127.0.0.1:{port}/remote.bin");
            // Awaiting the server task surfaces any failure it hit while serving.
            await serve;

            Assert.Contains("Creating zipfile \"bundle.zip\"", output);
            using var zip = new ZipFile(Path.Combine(dir, "bundle.zip"));
            zip.Password = "wrong";
            Assert.ThrowsAny<Exception>(() => ReadEntryBytes(zip, "local.bin"));
            zip.Password = "secret";
            Assert.Equal(local, ReadEntryBytes(zip, "local.bin"));
            Assert.Equal(remote, ReadEntryBytes(zip, "remote.bin"));
            // Expects one CRLF-terminated line per input, in argument order, with " *" between the
            // sum and the name.
            Assert.Equal($"{Md5(local)} *local.bin\r\n{Md5(remote)} *remote.bin\r\n", ReadEntry(zip, "md5sum.txt"));
            string log = ReadEntry(zip, "log.txt");
            // The test expects one header block per input URI: two here, including the file: URI.
            Assert.Equal(2, Regex.Matches(log, "Response headers:").Count);
            Assert.Contains("Writing \"bundle.zip\" to disk.", log);
        }

        [Fact]
        public void ZipLogsAndSkipsBadUrisAndNologLeavesOutChecksumsAndLog()
        {
            byte[] good = Encoding.ASCII.GetBytes("good sample");

            // Passes three URIs: a malformed one, a well-formed one whose file does not exist, and
            // one real file.
            string output = Run("-n", "-f", "kept", "http://[bad", new Uri(Path.Combine(dir, "missing.bin")).AbsoluteUri, WriteFile("good.bin", good));

            Assert.Contains("Error: Bad URI \"http://[bad\", skipping.", output);
            // Only the file name and the closing phrase are fixed; the error text between them is
            // matched loosely.
            Assert.Matches(@" - Error: .*missing\.bin.* Skipping this URI\.", output);
            Assert.Contains("Log data was not included in zip file.", output);
            // With no -p given, the archive is expected to open with the password "infected".
            using var zip = new ZipFile(Path.Combine(dir, "kept.zip")) { Password = "infected" };
            // With -n there is no md5sum.txt or log.txt, and skipped URIs add no entry, so
            // good.bin is the only entry.
            Assert.Equal(new[] { "good.bin" }, zip.Cast<ZipEntry>().Select(e => e.Name));
            Assert.Equal(good, ReadEntryBytes(zip, "good.bin"));
        }

        [Fact]
        public void SingleUriNamesZipAfterItselfAndNeverOverwrites()
        {
            string uri = WriteFile("trojan.exe", new byte[] { 1, 2, 3 });

            Run(uri);
            // The second run must not overwrite the first zip; it is expected to add the "(1)"
            // suffix instead.
            Run(uri);

            Assert.True(File.Exists(Path.Combine(dir, "trojan.exe.zip")));
            Assert.True(File.Exists(Path.Combine(dir, "trojan.exe(1).zip")));
        }

        [Fact]
        public void Md5sumPrintsOneLinePerUri()
        {
            byte[] first = Encoding.ASCII.GetBytes("first");
            byte[] second = { 0, 1, 2, 254, 255 };

            string output = Run("-m", WriteFile("first.txt", first), WriteFile("second.bin", second));

            Assert.Equal(new[] { $"{Md5(first)} *first.txt", $"{Md5(second)} *second.bin" }, output.Split('\n', StringSplitOptions.RemoveEmptyEntries));
        }

        [Fact]
        public void StringsPrintsOnlyPrintableAscii()
        {
            // Worked case: 0x01, '\n', 0xc3 0xa9, 0xff and '\t' are dropped while the space is
            // kept, giving "hello world". Output from the next file follows with no separator.
            byte[] first = { (byte)'h', (byte)'e', 0x01, (byte)'l', (byte)'l', (byte)'o', (byte)'\n', 0xc3, 0xa9, (byte)' ', (byte)'w', 0xff, (byte)'o', (byte)'\t', (byte)'r', (byte)'l', (byte)'d' };
            byte[] second = Encoding.ASCII.GetBytes("next");

            Assert.Equal("hello worldnext", Run("-s", WriteFile("first.bin", first), WriteFile("second.txt", second)));
        }

        [Fact]
        public void DumpWritesRawBytesBackToBack()
        {
            byte[] first = { 0x00, 0xff, 0x0d, 0x0a, 0x80 };
            byte[] second = Encoding.ASCII.GetBytes("tail");

            Assert.Equal(first.Concat(second).ToArray(), RunBytes("-d", WriteFile("first.bin", first), WriteFile("second.txt", second)));
        }

        [Fact]
        public void VirusTotalReportsEachFileWithMatchingMd5()
        {
            byte[] clean = Encoding.ASCII.GetBytes("nothing to see");
            // Contains the marker bytes that GetFileReportAsync searches for, so its single engine
            // reports Positives = 1.
            byte[] marked = Encoding.ASCII.GetBytes("X5O!P%@AP EICAR-STANDARD-ANTIVIRUS-TEST-FILE!$H+H*");

            string output = Run("-vt", "-a", "somekey", WriteFile("clean.txt", clean), WriteFile("marked.txt", marked));

            // Splitting on the per-URI heading leaves one chunk per file, in argument order.
            string[] reports = output.Split("Downloading (to memory):", StringSplitOptions.RemoveEmptyEntries);
            Assert.Equal(2, reports.Length);
            Assert.Contains($"md5sum: {Md5(clean)} *clean.txt", reports[0]);
            Assert.Contains($" - md5sum: {Md5(clean)}\n", reports[0]);
            // The total is the engine count, which is 1 in VirusTotal.Scans.
            Assert.Contains(" - 0/1 engines report positive detction. ", reports[0]);
            Assert.Contains($"md5sum: {Md5(marked)} *marked.txt", reports[1]);
            Assert.Contains($" - md5sum: {Md5(marked)}\n", reports[1]);
            Assert.Matches(@" - 1/1 engines report positive detction: \w+ ", reports[1]);
        }

        [Fact]
        public void VirusTotalKeyComesFromFileAndIsMasked()
        {
            Assert.Contains("no API key available", Run("-vt"));

            // Ten characters plus a newline. The expected output masks the first six characters
            // and shows only the last four, with no trailing newline.
            File.WriteAllText(Path.Combine(dir, "virustotal.api"), "abcdef1234\n");
            Assert.Equal("Using API Key: ******1234", Run("-vt").Trim());
        }
    }
}
