/*
 * Downloads each URI argument into memory with WebClient, then either prints MD5 sums, printable
 * characters or raw bytes, asks VirusTotal for a report, or streams the bytes into a
 * password-protected zip on disk. Main reads every flag first and collects the other arguments as
 * URIs. Each mode flag clears the other modes, so the last mode flag given wins, and zipping
 * happens only when no mode flag appears. Log both echoes to the console and builds LOGTEXT, which
 * the zip mode writes last as log.txt so that it holds nearly the whole run.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Diagnostics;
using System.Globalization;
using ICSharpCode.SharpZipLib.Zip;
using System.Security.Cryptography;
using VirusTotalNet;

namespace malget
{
    class Program
    {
        /// <summary>
        /// Log appends to this text, and the zip mode copies it into the log.txt entry; in the
        /// other modes it is built but never written.
        /// </summary>
        public static string LOGTEXT = "";

        /// <summary>
        /// Printed by the version flag.
        /// </summary>
        public static string VERSION = "0.1";
        /// <summary>
        /// Printed verbatim by ShowHelp when there are no arguments or a help flag is met.
        /// </summary>
        public static string HELPFILE = @"
mal2zip is a command line utility that downloads a remote file (or files) to memory, adds them to a password-protected
zip file (again in memory) and finally writes that protected zip file to disk.  This allows (assumed) malware files
to be more safely handled by never committing the original file(s) to disk in their raw form.

This uses the .NET WebClient class, so it should support 'https:', 'http:', 'ftp:' and 'file:' URI schemes.

Syntax: mal2zip [-n] [-p password] [-f filename] [-s] [-m] [-n] uri [uri2 uri3...etc]
 
 Zip Options:
        -f, --filename : Specify an output filename when downloading multiple files.  Default is 'sample'.  The zip is silent.
        -n, --nolog : Do not include the 'log.txt' or 'md5sum.txt' in the zip file.
        -p, --password : Specify an alternate password.  Default is 'infected'

Other Functionality: (doesn't create zip file)
        -m, --md5sum   : Calculate the md5sum for the file(s)
        -d, --dump  : Dump the bytes from the file(s) to the console 
        -s, --strings  : Dump the ASCII characters from the file(s) to the console 
        -vt, --virustotal : Upload the samples to the VirusTotal Public API
        -a, --apikey : Specify your VirusTotal Public API key.  Overrides value in 'virustotal.api' text file.

General Options:
        -h, --help     : Show this help file.
        -v, --version  : Display version information.

        All other arguments are interpreted as URIs.
        If multiple URIs are specified they will all be downloaded and added to the zip file.
        Windows versions of the flags (e.g. /f, /filename) will also work if that is your muscle memory.

Malware is dangerous - USE THIS TOOL AT YOUR OWN RISK.
";

        /// <summary>
        /// Each line ends in "\r\n" in LOGTEXT, so log.txt has Windows line endings whatever the
        /// platform.
        /// </summary>
        static void Log(string line)
        {
            Console.WriteLine(line);
            LOGTEXT += line + "\r\n";
        }

        static void ShowHelp()
        {
            Console.WriteLine(HELPFILE);
        }

        static void ShowVersion()
        {
            Console.WriteLine(VERSION);
        }

        /// <summary>
        /// BitConverter gives upper-case pairs such as "AB-CD-..."; removing the dashes and
        /// lower-casing gives the 32-character form "abcd...", which callers pair with " *name" in
        /// md5sum binary-mode style.
        /// </summary>
        static string CalcMD5(byte[] bytes)
        {
            using (MD5 md5 = MD5.Create())
            {
                return BitConverter.ToString(md5.ComputeHash(bytes)).Replace("-", "").ToLower();
            }
        }

        /// <summary>
        /// Requests a report for the bytes from the VirusTotalNet client and prints its fields to
        /// the console only, not to LOGTEXT; the returned string is always empty and the caller
        /// discards it after blocking on Result.
        /// </summary>
        public static async System.Threading.Tasks.Task<string> QueryVirusTotal(string apikey, byte[] badbytes)
        {
            using (var vt = new VirusTotal(apikey, (string)null))
            {
                //Use HTTPS instead of HTTP
                vt.UseTLS = true;

                Console.WriteLine("Virustotal: uploading to public API:");

                VirusTotalNet.Results.FileReport report = await vt.GetFileReportAsync(badbytes);

                Console.WriteLine( " - ScanId: " + report.ScanId);
                Console.WriteLine( " - VerboseMsg: " + report.VerboseMsg);
                Console.WriteLine( " - Permalink: " + report.Permalink);
                Console.WriteLine( " - md5sum: " + report.MD5);

                //Check if the scan found any infections.
                var badlist = new List<string>();
                // With no positives only the count is printed; names are gathered only in the
                // other branch.
                if (report.Positives == 0)
                    Console.Write($" - {report.Positives}/{report.Total} engines report positive detction. ");
                else
                {
                    // If (somehow) this hasn't been completed, don't try to add these names to the list of AV engines that found
                    // something...
                    if (report.ResponseCode == VirusTotalNet.ResponseCodes.FileReportResponseCode.Present)    
                        foreach (var scan in report.Scans)
                            if (scan.Value.Detected)
                                badlist.Add(scan.Key);

                    // If the response code is not Present the list stays empty, so the line ends
                    // in ": " with no engine names.
                    Console.Write($" - {report.Positives}/{report.Total} engines report positive detction: {String.Join(", ", badlist)} ");
                }
                // Ends the line left open by Console.Write in either branch.
                Console.WriteLine();

                return "";

            }
        }

        // Takes a file path name (as a string) and add a suffix inside the parantheses, before the extension, if the
        // path/filename already exists on disk.
        // e.g. X:\evil\trojan.exe --> X:\evil\trojan(1).exe if X:\evil\trojan.exe already exists.
        private static string GetSafeFilename(string fullPath)
        {
            int i = 1;
            string basename = Path.GetFileNameWithoutExtension(fullPath);
            string ext = Path.GetExtension(fullPath);
            // For a bare name such as "sample.zip" the directory is empty and Path.Combine returns
            // the candidate name alone, so the result stays relative to the current directory.
            string directory = Path.GetDirectoryName(fullPath);

            string safepath = fullPath;
            // Each candidate is built from the original base name, so the sequence is
            // trojan(1).exe, trojan(2).exe, never trojan(1)(1).exe; the first free name is
            // returned, or the input unchanged if it is free.
            while(File.Exists(safepath))
            {
                string probably_safe_name = String.Format("{0}({1})", basename, i++);
                safepath =Path.Combine(directory, probably_safe_name + ext);
            }
            return safepath;
        }

        static void Main(string[] args)
        {

            // Only zip starts true; any mode flag clears it and nothing sets it back.
            bool zip = true;            // default
            bool hash = false;  
            bool strings = false;
            bool dump = false;
            bool virustotal = false;
            bool nolog = false;
            string filename = "sample";
            string password = "infected";
            string apikey = "";

            // Scan the args for flags first, processing them, but keep the non-flag URL argument in a seperate list  
            List<string> args_query = new List<string>();
            // An empty argument list shows help; a list holding only option flags and no URIs
            // still runs the chosen mode over zero URIs.
            if (args.Length == 0)
            {
                ShowHelp();
                return;
            }
                
            // Help and version are checked on every argument as it is reached, so they stop the
            // run even after other flags; but "-p -h" takes "-h" as the password, because ++i
            // skips it.
            for (int i = 0; i < args.GetLength(0); i++)
            {
                if (args[i] == "-?" || args[i] == "/?" || args[i] == "?" || args[i] == "-h" || args[i] == "/h" || args[i] == "/help" || args[i] == "help" || args[i] == "--help")
                    { 
                        ShowHelp(); 
                        return; 
                    }

                if (args[i] == "-v" || args[i] == "/v" || args[i] == "/version" || args[i] == "--version")
                    { 
                        ShowVersion(); 
                        return; 
                    }

                if (args[i] == "-n" || args[i] == "/n" || args[i] == "/nolog" || args[i] == "--nolog")
                    nolog = true;
                else
                if (args[i] == "-vt" || args[i] == "/vt" || args[i] == "/virustotal" || args[i] == "--virustotal")
                {
                    // VirusTotal only, do not zip
                    virustotal = true;
                    hash = false;
                    zip = false;
                    strings = false;
                    dump = false;
                }
                else
                if (args[i] == "-a" || args[i] == "/a" || args[i] == "/apikey" || args[i] == "--apikey")
                    apikey = args[++i];
                else
                if (args[i] == "-m" || args[i] == "/m" || args[i] == "/md5sum" || args[i] == "--md5sum")
                {
                    // hash only, do not zip
                    hash = true;
                    zip = false;
                    strings = false;
                    dump = false;
                    virustotal = false;
                }
                else
                if (args[i] == "-p" || args[i] == "/p" || args[i] == "/password" || args[i] == "--password")
                    password = args[++i];
                else
                if (args[i] == "-f" || args[i] == "/f" || args[i] == "/filename" || args[i] == "--filename")
                    filename = args[++i];
                else
                if (args[i] == "-s" || args[i] == "/s" || args[i] == "/strings" || args[i] == "--strings")
                {
                    // strings, don't zip
                    strings = true;
                    zip = false;
                    hash = false;
                    dump = false;
                    virustotal = false;
                }
                else
                if (args[i] == "-d" || args[i] == "/d" || args[i] == "/dump" || args[i] == "--dump")
                {
                    // dump, don't zip
                    dump = true;
                    strings = false;
                    zip = false;
                    hash = false;
                    virustotal = false;
                }
                else
                    args_query.Add(args[i]);    // not a flag, so assume it is one or more URLs.
            }

            // Modes are tested in a fixed order and each returns, but since the flags are
            // exclusive at most one of these branches runs.
            if (hash == true)
            {
                // display md5sums
                foreach (string urlstr in args_query)
                {
                    Uri url = new Uri(urlstr);
                    // The printed name is the last segment of the URI path, so a URI ending in "/"
                    // prints an empty name.
                    string filename2 = Path.GetFileName(url.LocalPath);

                    // The MemoryStream wraps the downloaded array and Read copies it into a new
                    // array of the same length; no exception is caught in this loop, so a bad URI
                    // or failed download stops the remaining URIs.
                    Stream inputstream = new MemoryStream(new WebClient().DownloadData(url));
                    byte[] filebytes = new byte[inputstream.Length];
                    inputstream.Read(filebytes, 0, filebytes.Length);
                    Console.WriteLine($"{CalcMD5 (filebytes)} *{filename2}");      // to stdout
                }
                return;
            }

            if(strings == true)
            {
                // dump strings
                foreach (string urlstr in args_query)
                {
                    Uri url = new Uri(urlstr);

                    Stream inputstream = new MemoryStream(new WebClient().DownloadData(url));
                    byte[] filebytes = new byte[inputstream.Length];
                    inputstream.Read(filebytes, 0, filebytes.Length);
                    // The bytes are decoded as UTF-8 and every run outside U+0020 to U+007F is
                    // deleted, so tabs, newlines and non-ASCII text all vanish and output from
                    // several files runs together with no separator.
                    Console.Write(Regex.Replace(Encoding.UTF8.GetString(filebytes), @"[^\u0020-\u007F]+", string.Empty));
                }
                return;
            }

            if (dump == true)
            {
                // dump raw bytes
                foreach (string urlstr in args_query)
                {
                    Uri url = new Uri(urlstr);

                    Stream inputstream = new MemoryStream(new WebClient().DownloadData(url));
                    byte[] filebytes = new byte[inputstream.Length];
                    inputstream.Read(filebytes, 0, filebytes.Length);

                    // Writing to the standard output stream sends the bytes unchanged, bypassing
                    // the console text encoding.
                    using (var stdout = Console.OpenStandardOutput())
                    {
                        stdout.Write(filebytes, 0, filebytes.Length);
                    }
                }
                return;
            }

            // Virustotal:
            if (virustotal == true)
            {
                // An empty key means neither -a nor a file supplied one; only the first line of
                // virustotal.api is read, and an empty file is reported like a missing one.
                if (apikey == "")
                {
                    try
                    {
                        using (StreamReader reader = new StreamReader("virustotal.api"))
                        {
                            apikey = reader.ReadLine()?.Trim() ?? throw new FileNotFoundException("virustotal.api is empty.");
                        }
                    }
                    catch (FileNotFoundException)
                    {
                        Console.WriteLine("Error.  --virustotal specified but no API key available.  Use --api option or create file \"virustotal.api\"");
                        return;
                    }
                    // Masks all but the last four characters, e.g. an eight-character key ending
                    // "ef12" shows as "****ef12"; keys of four or fewer show "****". Only a key
                    // read from the file is shown, not one given with -a.
                    string shownKey = apikey.Length > 4 ? new string('*', apikey.Length - 4) + apikey.Substring(apikey.Length - 4) : "****";
                    Console.WriteLine($"Using API Key: {shownKey}");
                }

                foreach (string urlstr in args_query)
                {
                    Uri url;
                    string filename2;
                    // A malformed URI is logged and skipped rather than ending the run.
                    try
                    {
                        url = new Uri(urlstr);
                        filename2 = Path.GetFileName(url.LocalPath);
                    }
                    catch (UriFormatException)
                    {
                        Log($"Error: Bad URI \"{urlstr}\", skipping.");
                        continue;
                    }

                    Log($"Downloading (to memory): {url.ToString()}");
                    WebClient client = new WebClient();
                    try
                    {
                        Stream inputstream = new MemoryStream(client.DownloadData(url));
                        Log("Response headers:");
                        // ResponseHeaders is read after DownloadData returns, so it holds the
                        // headers of this response.
                        for (int h = 0; h < client.ResponseHeaders.Count; h++)
                            Log($" - {client.ResponseHeaders.GetKey(h)} : {client.ResponseHeaders.Get(h)}");
                        Log($"Download complete: {inputstream.Length} bytes acquired.");
                        byte[] filebytes = new byte[inputstream.Length];
                        inputstream.Read(filebytes, 0, filebytes.Length);
                        Log($"md5sum: {CalcMD5(filebytes)} *{filename2}");
                        // Result blocks until the report has printed, so reports come out in URI
                        // order; only a WebException from the download is caught below.
                        _ = QueryVirusTotal(apikey, filebytes).Result;
                    }
                    catch (WebException ex)
                    {
                        Log($" - Error: {ex.Message} Skipping this URI.");
                    }
                }
            }

            // zipping:
            if(zip == true)
            {
                string processName = Process.GetCurrentProcess().ProcessName;
                // The "o" format gives an ISO 8601 UTC timestamp with invariant digits, so the log
                // reads the same on any locale.
                Log($"{processName} v0 initiated by user {Environment.UserDomainName}/{Environment.UserName} on {DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture)} GMT");
                Log($"cmd path: {Process.GetCurrentProcess().MainModule.FileName}");
                // The full command line is logged, including any password or API key given on it,
                // and this log goes into log.txt.
                Log($"cmd args: {String.Join(" ", args)}");
                Log("");

                // a single download names the zip after itself unless a filename was given
                if (filename == "sample" && args_query.Count == 1)
                {
                    // A single malformed URI keeps the default name; the loop below logs and
                    // skips it.
                    if (Uri.TryCreate(args_query[0], UriKind.Absolute, out Uri firsturl))
                        filename = Path.GetFileName(firsturl.LocalPath);
                }
                // The ".zip" suffix is added before the collision check, e.g. with sample.zip
                // present the result is sample(1).zip. An explicit "-f sample" is treated like the
                // default.
                filename = GetSafeFilename(filename + ".zip");

                string md5text = "";
                Log($"Creating zipfile \"{filename}\" (in memory).");
                // The archive file is created before any download, so it exists even if every URI
                // fails, holding only the generated entries.
                using (FileStream outfile = File.Create(filename))
                {
                    using (ZipOutputStream zipstream = new ZipOutputStream(outfile))
                    {
                        Log($"Zip password: {password}");
                        // Set before the first PutNextEntry so it applies to every entry added
                        // after it.
                        zipstream.Password = password;
                        // Seeding the generated names means a download called log.txt becomes
                        // log(1).txt and cannot clash with the entries added at the end.
                        List<string> entrynames = nolog ? new List<string>() : new List<string> { "md5sum.txt", "log.txt" };

                        foreach (string urlstr in args_query)
                        {
                            Uri url;
                            string filename2;
                            try
                            {
                                url = new Uri(urlstr);
                                filename2 = Path.GetFileName(url.LocalPath);
                            }
                            catch (UriFormatException)
                            {
                                Log($"Error: Bad URI \"{urlstr}\", skipping.");
                                continue;
                            }

                            Log($"Downloading (to memory): {url.ToString()}");
                            WebClient client = new WebClient();
                            try
                            {
                                Stream inputstream = new MemoryStream(client.DownloadData(url));
                                Log("Response headers:");
                                for (int h = 0; h < client.ResponseHeaders.Count; h++)
                                    Log($" - {client.ResponseHeaders.GetKey(h)} : {client.ResponseHeaders.Get(h)}");
                                Log($"Download complete: {inputstream.Length} bytes acquired.");
                                byte[] filebytes = new byte[inputstream.Length];
                                inputstream.Read(filebytes, 0, filebytes.Length);
                                Log($"md5sum: {CalcMD5(filebytes)} *{filename2}");

                                // Entries are named by the last path segment; a name already in
                                // the archive gets a "(n)" suffix, as GetSafeFilename does on disk.
                                string entryname = filename2;
                                // Two URIs ending in trojan.exe give entries trojan.exe and
                                // trojan(1).exe; n restarts at 1 for each download.
                                for (int n = 1; entrynames.Contains(entryname); n++)
                                    entryname = $"{Path.GetFileNameWithoutExtension(filename2)}({n}){Path.GetExtension(filename2)}";
                                // filename2 takes the final entry name, so the log line and the
                                // md5sum.txt line match the name inside the archive.
                                entrynames.Add(filename2 = entryname);
                                zipstream.PutNextEntry(new ZipEntry(filename2));
                                Log($"Adding file to zip: {filename2}");
                                zipstream.Write(filebytes, 0, filebytes.Length);
                                // One CRLF-terminated line per file actually added, so failed or
                                // skipped URIs never appear in md5sum.txt.
                                md5text += $"{CalcMD5(filebytes)} *{filename2}" + "\r\n";
                            }
                            catch (WebException ex)
                            {
                                Log($" - Error: {ex.Message} Skipping this URI.");
                            }
                        }

                        // md5sum.txt is added after the download loop so it covers every added
                        // file; the log line for log.txt is written first so that it appears
                        // inside log.txt itself.
                        if (!nolog)
                        {
                            Log("Adding file to zip: md5sum.txt");
                            zipstream.PutNextEntry(new ZipEntry("md5sum.txt"));
                            // Encoding.ASCII turns any non-ASCII character, such as one in a file
                            // name, into '?'.
                            byte[] md5bytes = Encoding.ASCII.GetBytes(md5text);
                            zipstream.Write(md5bytes, 0, md5bytes.Length);
                            Log("Adding file to zip: log.txt");
                        }

                        // These lines are logged before LOGTEXT is read for log.txt, so the log
                        // holds them even though the archive is finished only when the using
                        // blocks dispose.
                        Log($"Writing \"{filename}\" to disk.");
                        Log($"{processName} finished on {DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture)} GMT");

                        if (!nolog)
                        {
                            zipstream.PutNextEntry(new ZipEntry("log.txt"));
                            byte[] logbytes = Encoding.ASCII.GetBytes(LOGTEXT);
                            zipstream.Write(logbytes, 0, logbytes.Length);
                            // Returning disposes zipstream and then outfile, which finishes the
                            // archive and closes the file.
                            return;
                        }

                        // Only the console shows this line, since LOGTEXT is not written anywhere
                        // in this path.
                        Log("Log data was not included in zip file.");
                        return;
                    }
                }
            }
        }


    }
}
