// Stand-in for the VirusTotalNet package and the VirusTotal service, neither of which can be reached here.
// It holds only what src/Program.cs calls: no HTTP and no key check. The report is computed locally from the
// bytes handed in, and one plain engine flags files holding the anti-virus test marker.
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using VirusTotalNet.ResponseCodes;
using VirusTotalNet.Results;

namespace VirusTotalNet
{
    public class VirusTotal : IDisposable
    {
        const string EngineName = "StandInMarkerScan";
        static readonly byte[] Marker = Encoding.ASCII.GetBytes("EICAR-STANDARD-ANTIVIRUS-TEST-FILE");

        public bool UseTLS { get; set; }

        public VirusTotal(string apiKey, string apiUrl)
        {
        }

        public Task<FileReport> GetFileReportAsync(byte[] file)
        {
            string sha256 = Convert.ToHexString(SHA256.HashData(file)).ToLowerInvariant();
            var scans = new Dictionary<string, ScanEngine>
            {
                [EngineName] = new ScanEngine { Detected = file.AsSpan().IndexOf(Marker) >= 0 }
            };
            var report = new FileReport
            {
                ScanId = sha256,
                VerboseMsg = "Local stand-in report; nothing was sent to VirusTotal.",
                Permalink = $"{(UseTLS ? "https" : "http")}://www.virustotal.com/file/{sha256}/analysis/",
                MD5 = Convert.ToHexString(MD5.HashData(file)).ToLowerInvariant(),
                Positives = scans[EngineName].Detected ? 1 : 0,
                Total = scans.Count,
                ResponseCode = FileReportResponseCode.Present,
                Scans = scans
            };
            return Task.FromResult(report);
        }

        public void Dispose()
        {
        }
    }
}

namespace VirusTotalNet.Results
{
    public class ScanEngine
    {
        public bool Detected { get; set; }
    }

    public class FileReport
    {
        public string ScanId { get; set; }
        public string VerboseMsg { get; set; }
        public string Permalink { get; set; }
        public string MD5 { get; set; }
        public int Positives { get; set; }
        public int Total { get; set; }
        public FileReportResponseCode ResponseCode { get; set; }
        public Dictionary<string, ScanEngine> Scans { get; set; }
    }
}

namespace VirusTotalNet.ResponseCodes
{
    public enum FileReportResponseCode
    {
        Present
    }
}
