/*
 * Checks a local Windows 11 x64 disk image against the SHA-256 table on Microsoft's download page.
 * Verify first calls FetchCatalogue, which downloads at most 1 MiB of the page and hands it to
 * ParseCatalogue. ParseCatalogue checks the page's layout strictly and builds a Catalogue that
 * maps each hash to its language label. MatchHash then streams the file through SHA-256, reports
 * percentages as it goes, and looks the digest up in that Catalogue. Separately, DownloadsFolder
 * and CompletedDownload look for a single finished ISO in the user's Downloads folder written
 * after a given time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Cache;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Text;
using System.Text.RegularExpressions;

namespace RenraTo {
    internal static class WindowsMedia {
        internal const string DownloadPage=
            "https://www.microsoft.com/en-us/software-download/windows11";
        /// <summary>
        /// 1&lt;&lt;20 is 1,048,576 bytes. It caps both the UTF-8 size of the HTML handed to the
        /// parser and the body read from the network.
        /// </summary>
        private const int MaxPageBytes=1<<20;

        [DllImport("shell32.dll")]
        private static extern int SHGetKnownFolderPath(
            ref Guid id,uint flags,IntPtr token,out IntPtr path);

        /// <summary>
        /// Singleline lets the lazy .*? patterns span newlines inside table markup. The two-second
        /// timeout makes a runaway match throw instead of hanging.
        /// </summary>
        private static MatchCollection Matches(string value,string pattern) {
            return Regex.Matches(value,pattern,
                RegexOptions.IgnoreCase|RegexOptions.Singleline,
                TimeSpan.FromSeconds(2));
        }

        /// <summary>
        /// Tags become spaces before entities are decoded, so an encoded &amp;lt; is never taken
        /// for a tag. For example, "&lt;b&gt;Hash&amp;nbsp;Code&lt;/b&gt;" becomes "Hash Code",
        /// because \s also matches the decoded non-breaking space.
        /// </summary>
        private static string Plain(string value) {
            string text=Regex.Replace(value,"<[^>]*>"," ");
            return Regex.Replace(WebUtility.HtmlDecode(text),@"\s+"," ").Trim();
        }

        internal static Catalogue ParseCatalogue(string html) {
            // The size cap is checked before any regex runs over the text.
            if(html==null||Encoding.UTF8.GetByteCount(html)>MaxPageBytes)
                throw new InvalidDataException("Microsoft page size changed.");
            if(!html.Contains("Download Windows 11 Disk Image (ISO) for x64 devices"))
                throw new InvalidDataException("Microsoft x64 page changed.");
            // The release is taken from the plain text. It is the text after "Current release:"
            // that starts with "Windows 11" and runs up to 100 characters before a closing
            // parenthesis. Zero matches or several matches are both rejected.
            MatchCollection releases=
                Matches(Plain(html),@"Current release:\s*(Windows 11[^)]{1,100})\)");
            if(releases.Count!=1)
                throw new InvalidDataException(
                    "Microsoft release could not be identified.");
            Catalogue catalogue=new Catalogue {
                Release=releases[0].Groups[1].Value.Trim()
            };
            const string caption="Hash values for the ISO files for Each Language";
            string table=null;
            // Only a table whose single caption reads exactly like the caption constant is kept. A
            // second such table throws rather than one being picked.
            foreach(Match match in Matches(html,@"<table\b[^>]*>(.*?)</table>")) {
                MatchCollection captions=
                    Matches(match.Groups[1].Value,@"<caption\b[^>]*>(.*?)</caption>");
                if(captions.Count!=1||Plain(captions[0].Groups[1].Value)!=caption)
                    continue;
                if(table!=null)
                    throw new InvalidDataException(
                        "Microsoft hash table is ambiguous.");
                table=match.Groups[1].Value;
            }
            if(table==null)
                throw new InvalidDataException(
                    "Microsoft hash table is unavailable.");
            MatchCollection rows=Matches(table,@"<tr\b[^>]*>(.*?)</tr>");
            // This allows one header row plus 1 to 99 language rows.
            if(rows.Count<2||rows.Count>100)
                throw new InvalidDataException("Microsoft hash table changed.");
            MatchCollection headings=
                Matches(rows[0].Groups[1].Value,@"<th\b[^>]*>(.*?)</th>");
            if(headings.Count!=2||Plain(headings[0].Groups[1].Value)!=
                "Country Locale"||Plain(headings[1].Groups[1].Value)!=
                "Hash Code")
                throw new InvalidDataException(
                    "Microsoft hash headings changed.");
            // Duplicate labels are found ignoring case. The dictionary also ignores case, so the
            // same hash in upper and lower case counts as a duplicate too.
            HashSet<string> languages=new HashSet<string>(
                StringComparer.OrdinalIgnoreCase);
            for(int i=1;i<rows.Count;i++) {
                MatchCollection values=
                    Matches(rows[i].Groups[1].Value,@"<td\b[^>]*>(.*?)</td>");
                if(values.Count!=2)
                    throw new InvalidDataException("Microsoft hash row changed.");
                string language=Plain(values[0].Groups[1].Value);
                string hash=Plain(values[1].Groups[1].Value);
                // A label must end in "64-bit" after 1 to 70 letters, spaces, parentheses or
                // hyphens, as in "English 64-bit". A hash must be exactly 64 hex digits. A
                // repeated label or hash fails the whole parse.
                if(!Regex.IsMatch(language,@"\A[A-Za-z ()-]{1,70}64-bit\z")||
                    !Regex.IsMatch(hash,@"\A[0-9a-fA-F]{64}\z")||
                    !languages.Add(language)||
                    catalogue.Languages.ContainsKey(hash))
                    throw new InvalidDataException(
                        "Microsoft hash row is invalid or ambiguous.");
                catalogue.Languages.Add(hash,language);
            }
            return catalogue;
        }

        internal static Catalogue FetchCatalogue(
            CancellationToken cancel
        ) {
            // OR-ing adds TLS 1.2 to the process-wide protocol set without removing the protocols
            // already enabled.
            ServicePointManager.SecurityProtocol|=SecurityProtocolType.Tls12;
            HttpWebRequest request=(HttpWebRequest)WebRequest.Create(
                DownloadPage);
            // With redirects off, a redirect status fails the OK check below. The ResponseUri
            // comparison also pins the response to DownloadPage.
            request.AllowAutoRedirect=false;
            request.Proxy=null;
            // Timeout covers getting the response; ReadWriteTimeout covers each individual stream
            // read.
            request.Timeout=20000;
            request.ReadWriteTimeout=5000;
            request.UserAgent="RenraTo/1.0";
            request.CachePolicy=new RequestCachePolicy(
                RequestCacheLevel.NoCacheNoStore);
            // Cancelling aborts the request, so a blocked GetResponse or Read fails instead of
            // waiting. The loop check below catches cancellation between reads.
            using(CancellationTokenRegistration stop=cancel.Register(
                request.Abort)) {
                // The watchdog aborts the request 30 seconds after it starts, however steadily
                // data is arriving. The finally block disposes it so it cannot fire after the
                // method returns.
                Timer watchdog=new Timer(
                    delegate(object ignored) { request.Abort(); },
                    null,30000,Timeout.Infinite);
                try {
                    using(HttpWebResponse response=
                        (HttpWebResponse)request.GetResponse()) {
                        // An unknown length (-1) passes this test, which is why the read loop
                        // enforces the cap again.
                        if(response.StatusCode!=HttpStatusCode.OK||
                            response.ResponseUri.AbsoluteUri!=DownloadPage||
                            response.ContentLength>MaxPageBytes||
                            !response.ContentType.StartsWith(
                                "text/html",
                                StringComparison.OrdinalIgnoreCase))
                            throw new InvalidDataException(
                                "Unexpected Microsoft response.");
                        using(Stream source=response.GetResponseStream())
                        using(MemoryStream html=new MemoryStream()) {
                            byte[] buffer=new byte[16384];
                            int count;
                            while((count=source.Read(buffer,0,buffer.Length))>0) {
                                cancel.ThrowIfCancellationRequested();
                                // The cap is tested before writing. For example, 1,040,000 bytes
                                // held plus a 16,384-byte read gives 1,056,384, which is over
                                // 1,048,576, so this throws.
                                if(html.Length+count>MaxPageBytes)
                                    throw new InvalidDataException(
                                        "Microsoft page is too large.");
                                html.Write(buffer,0,count);
                            }
                            // The decoder throws on invalid UTF-8 bytes instead of quietly
                            // replacing them.
                            return ParseCatalogue(new UTF8Encoding(false,true)
                                .GetString(html.ToArray()));
                        }
                    }
                } finally {
                    watchdog.Dispose();
                }
            }
        }

        internal static Verified MatchHash(
            Catalogue catalogue,
            Stream input,
            CancellationToken cancel,
            Action<int> progress
        ) {
            // The input is read in 1 MiB chunks, and progress is called only when the whole
            // percentage changes, so a large file yields roughly 101 calls rather than one per
            // chunk.
            using(SHA256 hash=SHA256.Create()) {
                byte[] buffer=new byte[1<<20];
                int count;
                long done=0;
                int shown=-1;
                while((count=input.Read(buffer,0,buffer.Length))>0) {
                    cancel.ThrowIfCancellationRequested();
                    hash.TransformBlock(buffer,0,count,null,0);
                    done+=count;
                    // For example, done = 2,684,354,560 of 5,368,709,120 gives 50. A zero-length
                    // stream reports 0 instead of dividing by zero.
                    int percent=input.Length==0 ? 0 : (int)(100*done/input.Length);
                    if(percent!=shown) {
                        progress(percent);
                        shown=percent;
                    }
                }
                cancel.ThrowIfCancellationRequested();
                hash.TransformFinalBlock(new byte[0],0,0);
                // The digest is formatted as lowercase hex without dashes, which is the form
                // returned in Sha256.
                string value=BitConverter.ToString(hash.Hash)
                    .Replace("-","").ToLowerInvariant();
                string language;
                if(!catalogue.Languages.TryGetValue(value,out language))
                    throw new InvalidDataException(
                        "This ISO does not match Microsoft's current x64 "+
                        "download. Download the current disk image directly "+
                        "from Microsoft; modified, older or Media Creation "+
                        "Tool images cannot be verified by this table.");
                return new Verified {
                    Sha256=value,
                    Description=catalogue.Release+" — "+language
                };
            }
        }

        /// <summary>
        /// The catalogue is fetched before the file is opened, so a page or network failure is
        /// reported before any slow hashing starts.
        /// </summary>
        internal static Verified Verify(
            string path,
            CancellationToken cancel,
            Action<string> progress
        ) {
            progress("Getting Microsoft's current verification details…");
            Catalogue current=FetchCatalogue(cancel);
            using(FileStream input=new FileStream(path,FileMode.Open,
                FileAccess.Read,FileShare.Read)) {
                // Accepted sizes run from 1 GiB (1,073,741,824 bytes) to 16 GiB (17,179,869,184
                // bytes), both ends included.
                if(input.Length<(1L<<30)||
                    input.Length>(1L<<34))
                    throw new InvalidDataException(
                        "Choose the complete Windows 11 x64 disk image "+
                        "from Microsoft.");
                return MatchHash(current,input,cancel,delegate(int percent) {
                    progress("Checking Windows download… "+percent+"%");
                });
            }
        }

        /// <summary>
        /// Returns null when the shell call reports a nonzero result. Otherwise it copies the
        /// string and frees the COM-allocated buffer, even if the copy fails.
        /// </summary>
        internal static string DownloadsFolder() {
            Guid id=new Guid("374DE290-123F-4565-9164-39C4925E467B");
            IntPtr path;
            if(SHGetKnownFolderPath(ref id,0,IntPtr.Zero,out path)!=0)
                return null;
            try {
                return Marshal.PtrToStringUni(path);
            } finally {
                Marshal.FreeCoTaskMem(path);
            }
        }

        /// <summary>
        /// Returns a path only when exactly one ISO qualifies; no qualifying file, a second one, or
        /// more than 128 ISO entries all give null. A file qualifies if it is not a reparse point,
        /// is at least 1 GiB, and is readable with FileShare.Read. Its last write time must fall
        /// between since, compared as UTC, and two seconds ago, so a file still being written is
        /// skipped.
        /// </summary>
        internal static string CompletedDownload(
            string folder,DateTime since
        ) {
            if(string.IsNullOrEmpty(folder)||!Directory.Exists(folder))return null;
            string found=null;
            int inspected=0;
            foreach(string path in Directory.EnumerateFiles(
                folder,"*.iso",SearchOption.TopDirectoryOnly)) {
                // Every ISO entry counts towards the limit, including entries that are then
                // skipped.
                if(++inspected>128)return null;
                FileInfo info=new FileInfo(path);
                if((info.Attributes&FileAttributes.ReparsePoint)!=0||
                    info.LastWriteTimeUtc<since||
                    info.LastWriteTimeUtc>DateTime.UtcNow.AddSeconds(-2)||
                    info.Length<(1L<<30))
                    continue;
                try {
                    // Opening with FileShare.Read fails with IOException while another process
                    // holds the file open for writing, so such a file is skipped.
                    using(new FileStream(path,FileMode.Open,
                        FileAccess.Read,FileShare.Read)) {}
                } catch(IOException) {
                    continue;
                }
                if(found!=null)return null;
                found=path;
            }
            return found;
        }

        /// <summary>
        /// The language table is keyed by hex hash and ignores case, so a digest matches in either
        /// case.
        /// </summary>
        internal sealed class Catalogue {
            internal string Release;
            internal readonly Dictionary<string,string> Languages=
                new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
        }

        internal sealed class Verified {
            internal string Sha256;
            internal string Description;
        }
    }

}
