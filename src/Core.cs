/*
 * Provides the shared engine behind the installer UI. It reads and writes a key=value .ini next to
 * the program, builds HTTP requests that an optional HostOverride setting can reroute, and lists
 * installable builds from a cloud-drive share and from GitHub releases. It downloads with progress
 * and cancellation, checks SHA-256 and signatures, unpacks into the install folder and writes a
 * desktop .url shortcut. The same static class removes launcher files and its own records,
 * installs missing .NET runtimes and updates itself by swapping its own exe. Shared state is
 * limited to the CancelRequested flag polled by downloads, the AskProceedUnverified callback,
 * OfficialShareAuthor and the cached font name, and the token string from GetOfficialFiles must be
 * handed to GetOfficialDownloadUrl.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Text;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using Microsoft.VisualBasic.FileIO;
using Microsoft.Win32;
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("PclInstaller.Tests")]

namespace PclInstaller
{
    // 进度回调：percent 为 0~100（-1 表示只更新文字）
    public delegate void Report(int percent, string text);

    // 社区版的一个发布版本
    public class VersionInfo
    {
        public string Tag = "";
        public bool Beta;
        public string Note = "";
        /// <summary>
        /// Null when no .exe asset matched this machine's architecture, or when the entry comes
        /// from the built-in fallback list in GetVersions.
        /// </summary>
        public string AssetUrl;
        /// <summary>
        /// Copied as given by the release asset, possibly with a "sha256:" prefix that VerifyHash
        /// strips before comparing.
        /// </summary>
        public string AssetDigest;
    }

    // 版本选择框里的一行（官方网盘文件或社区版）
    public class PickItem
    {
        /// <summary>
        /// True for files listed from the cloud-drive share; false for the community entry built by
        /// GetDefaultPick, which also sets Ver.
        /// </summary>
        public bool Official;
        public string Tag = "";
        /// <summary>
        /// Share file id, passed with the token string to GetOfficialDownloadUrl to get a download
        /// link.
        /// </summary>
        public string Fid = "";
        /// <summary>
        /// Byte size from the share listing; stays 0 when the listed value does not parse as a
        /// number.
        /// </summary>
        public long Size;
        /// <summary>
        /// For share files this is the version-looking part of the file name from
        /// VersionKeyFromFileName, empty when nothing matches.
        /// </summary>
        public string VersionTag = "";
        public string Note = "";
        public VersionInfo Ver;
        public string AssetUrl;
        public string AssetDigest;
    }

    /// <summary>
    /// Static, so every setting is re-read from the .ini on each access rather than cached; only
    /// the chosen font name is kept between calls.
    /// </summary>
    public static class Core
    {
        /// <summary>
        /// Filled by FetchUpdate from the latest release of the update repo; Url and Sha256 stay
        /// empty when no .exe asset exists, and ApplyUpdate refuses to proceed in that case.
        /// </summary>
        public class UpdateInfo
        {
            public string Version = "", VersionText = "", Notes = "", Url = "", Sha256 = "";
        }

        /// <summary>
        /// Set from another thread to stop a running download; volatile so the download loop and
        /// the curl wait loop see the change without locking. Nothing in this class resets it, so
        /// it stays set until the caller clears it.
        /// </summary>
        public static volatile bool CancelRequested;
        /// <summary>
        /// Asked by ApplyUpdate when the new exe has no signature; a null callback counts as a
        /// refusal.
        /// </summary>
        public static Func<string, bool> AskProceedUnverified;
        /// <summary>
        /// Nickname of the share owner, overwritten as a side effect of each successful token
        /// request in GetOfficialFiles.
        /// </summary>
        public static string OfficialShareAuthor = "";
        // 内置的官方哈希表（版本号 → SHA-256）；还没有核实过的官方哈希，所以是空的
        public static readonly Dictionary<string, string> OfficialZipSha = new Dictionary<string, string>();
        public static readonly Dictionary<string, string> OfficialExeSha = new Dictionary<string, string>();

        const string UpdateRepo = "PclInstaller/PclInstaller";
        const string CeRepo = "PCL-Community/PCL-CE";
        const string NoticeUrl = "https://afdian.com/api/post/get-detail?post_id=0164034c016c11ebafcb52540025c377";
        const string ShareApi = "https://drive-pc.quark.cn/1/clouddrive/share/sharepage/";
        const string ShortcutName = "PCL 我的世界启动器";
        /// <summary>
        /// Cached result of PickFontFamily; null until its first call.
        /// </summary>
        static string fontFamily;

        public const string AgreementText =
            "PCL一键安装助手 用户协议\n\n"
          + "1. 本软件免费，只做一件事：帮你下载并安装 PCL 我的世界启动器，建桌面快捷方式，需要时帮你卸载。\n"
          + "2. 下载来源只有：PCL 作者的官方网盘分享、PCL 社区版的 GitHub 官方仓库（直连失败时经你同意才走第三方加速镜像）、"
          + "微软官方的 .NET 运行库地址。下载后会计算 SHA-256，能比对的会自动比对。\n"
          + "3. 本软件没有广告，不收集、不上传任何个人信息；只在本机写安装日志（系统临时目录 PCL-Setup）、"
          + "同意记录和程序旁边的 .ini 配置，都可以在“一键卸载”或“清除本机记录”里删掉。\n"
          + "4. PCL 启动器和我的世界的版权属于各自的作者，本软件与他们没有隶属关系。\n\n"
          + "使用本软件即表示你同意本协议和《免责协议》。";

        public const string DisclaimerText =
            "免责协议\n\n"
          + "1. 本软件按“现状”提供，不做任何明示或暗示的保证。\n"
          + "2. 下载的文件来自第三方（PCL 作者网盘、GitHub、镜像、微软），本软件不能保证它们一直可用、内容不被替换；"
          + "请留意日志里的来源、SHA-256 和数字签名。\n"
          + "3. 卸载会按你的选择删除文件，删除前请确认选对了文件夹；因使用本软件造成的任何损失，作者不承担责任。\n"
          + "4. 不同意本协议请不要使用本软件。";

        public const string CreditsText =
            "PCL一键安装助手 v2.12\n\n"
          + "PCL（Plain Craft Launcher）：原作者为 PCL 作者，官方原版由作者通过官方网盘分享发布。\n"
          + "PCL 社区版（PCL CE）：由 PCL-Community 社区的各位贡献者维护，在 GitHub 开源发布。\n"
          + "本工具：只负责帮你下载、校验和安装，不修改 PCL 本身。\n\n"
          + "感谢所有为 PCL 和社区版出过力的人。";

        // ===== 配置、路径、文字 =====

        static string ProgramPath() { return typeof(Core).Assembly.Location; }

        /// <summary>
        /// Lives beside the running assembly, so a copy of the program in another folder gets its
        /// own settings.
        /// </summary>
        public static string ConfigPath()
        {
            return Path.Combine(Path.GetDirectoryName(ProgramPath()), "PCL一键安装助手.ini");
        }

        /// <summary>
        /// Scans top to bottom and returns the first line whose text before the first '=' equals
        /// key after trimming; the match is case-sensitive. Lines without '=' or starting with it
        /// are ignored. A missing file, a missing key or any read error yields def. Example: the
        /// line " ProxyMode = Ask " gives "Ask" for key "ProxyMode".
        /// </summary>
        public static string GetConfig(string key, string def)
        {
            try
            {
                string p = ConfigPath();
                if (!File.Exists(p)) return def;
                foreach (string line in File.ReadAllLines(p, Encoding.UTF8))
                {
                    int i = line.IndexOf('=');
                    if (i > 0 && line.Substring(0, i).Trim() == key) return line.Substring(i + 1).Trim();
                }
            }
            catch { }
            return def;
        }

        /// <summary>
        /// Rewrites the whole file: the first matching line is replaced by key=value, losing its
        /// original spacing, otherwise the pair is appended; later duplicate lines stay as they
        /// were. Written as UTF-8 without BOM, the same encoding GetConfig reads.
        /// </summary>
        public static void SetConfig(string key, string value)
        {
            // 写不进去（只读目录等）不影响安装，吞掉异常
            try
            {
                string p = ConfigPath();
                List<string> lines = File.Exists(p) ? new List<string>(File.ReadAllLines(p, Encoding.UTF8)) : new List<string>();
                int at = lines.FindIndex(delegate(string l) { int i = l.IndexOf('='); return i > 0 && l.Substring(0, i).Trim() == key; });
                if (at >= 0) lines[at] = key + "=" + value; else lines.Add(key + "=" + value);
                File.WriteAllLines(p, lines.ToArray(), new UTF8Encoding(false));
            }
            catch { }
        }

        public static float FontScale
        {
            get
            {
                float f;
                // Parsed with the invariant culture, so "1.25" works on systems that use a comma
                // decimal separator; zero, negative or unparsable values fall back to 1.
                return float.TryParse(GetConfig("FontScale", "1"), NumberStyles.Float, CultureInfo.InvariantCulture, out f) && f > 0 ? f : 1f;
            }
        }

        /// <summary>
        /// Logging stays on unless the value is exactly "0"; any other text, including an empty
        /// value, keeps it on.
        /// </summary>
        public static bool FileLogEnabled { get { return GetConfig("FileLog", "1") != "0"; } }

        /// <summary>
        /// Tries the candidate names in preference order, each against all installed families, so
        /// an earlier candidate wins even if the system lists a later one first. The result,
        /// including the fallback to the system default font, is cached in fontFamily.
        /// </summary>
        public static string PickFontFamily()
        {
            if (fontFamily != null) return fontFamily;
            string[] cands = { "Microsoft YaHei UI", "Microsoft YaHei", "SimSun" };
            try
            {
                using (InstalledFontCollection fc = new InstalledFontCollection())
                    foreach (string c in cands)
                        foreach (FontFamily f in fc.Families)
                            if (string.Equals(f.Name, c, StringComparison.OrdinalIgnoreCase)) return fontFamily = c;
            }
            catch { }
            return fontFamily = SystemFonts.DefaultFont.FontFamily.Name;
        }

        public static Icon AppIcon() { return Icon.ExtractAssociatedIcon(ProgramPath()); }

        // 日志和下载临时文件都在 %TEMP%\PCL-Setup
        public static string LogPath() { return Path.Combine(Path.GetTempPath(), "PCL-Setup", "安装日志.log"); }

        /// <summary>
        /// Creates the shared temp folder on demand and returns a new GUID-based name without
        /// creating the file; ext should include its dot, e.g. ".exe".
        /// </summary>
        public static string TempFile(string ext)
        {
            string d = Path.GetDirectoryName(LogPath());
            Directory.CreateDirectory(d);
            return Path.Combine(d, Guid.NewGuid().ToString("N") + ext);
        }

        /// <summary>
        /// Stored under the roaming application data folder, apart from the program and temp
        /// folders, so UninstallOwnData removes it as a separate option.
        /// </summary>
        public static string AgreementPath()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PCL一键安装助手", "用户协议同意记录.txt");
        }

        /// <summary>
        /// Prefers a fixed D: drive when it is ready; a removable or missing drive and any error
        /// fall back to a PCL folder in the user profile.
        /// </summary>
        public static string DefaultInstallDir()
        {
            try
            {
                DriveInfo d = new DriveInfo("D");
                if (d.IsReady && d.DriveType == DriveType.Fixed) return @"D:\PCL";
            }
            catch { }
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "PCL");
        }

        /// <summary>
        /// Concatenates every embedded resource whose name ends in .cs, in ordinal name order so
        /// the output is stable, each after a header line carrying the resource name. Any failure
        /// returns an empty string.
        /// </summary>
        public static string LoadEmbeddedSource()
        {
            try
            {
                Assembly a = typeof(Core).Assembly;
                string[] names = a.GetManifestResourceNames();
                Array.Sort(names, StringComparer.Ordinal);
                StringBuilder sb = new StringBuilder();
                foreach (string n in names)
                {
                    if (!n.EndsWith(".cs", StringComparison.OrdinalIgnoreCase)) continue;
                    using (StreamReader r = new StreamReader(a.GetManifestResourceStream(n), Encoding.UTF8))
                        sb.Append("// ===== " + n + " =====\r\n").Append(r.ReadToEnd()).Append("\r\n");
                }
                return sb.ToString();
            }
            catch { return ""; }
        }

        /// <summary>
        /// Image.FromFile keeps the file open until the returned image is disposed, so the caller
        /// owns disposal; null when the file is absent or cannot be loaded.
        /// </summary>
        public static Image LoadSponsorImage()
        {
            try
            {
                string p = Path.Combine(Path.GetDirectoryName(ProgramPath()), "赞助码.jpg");
                return File.Exists(p) ? Image.FromFile(p) : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Keeps only the trimmed first line, with CR and LF both counting as breaks, and caps it
        /// at 120 characters plus "...", so a 200-character message becomes 123 characters. Null
        /// gives an empty string.
        /// </summary>
        public static string Short(string s)
        {
            if (s == null) return "";
            string t = s.Replace("\r", "\n").Split('\n')[0].Trim();
            return t.Length > 120 ? t.Substring(0, 120) + "..." : t;
        }

        /// <summary>
        /// Replaces every case-insensitive occurrence of the user profile path with %USERPROFILE%;
        /// the path is regex-escaped so its backslashes match literally. Skipped when the profile
        /// path is shorter than 2 characters, which would match far too broadly.
        /// </summary>
        public static string Mask(string s)
        {
            string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            if (string.IsNullOrEmpty(s) || home.Length < 2) return s;
            return Regex.Replace(s, Regex.Escape(home), "%USERPROFILE%", RegexOptions.IgnoreCase);
        }

        // ===== 网络 =====

        // HostOverride 设置：https://HOST/PATH?Q 改为请求 <HostOverride>/HOST/PATH?Q（指向本机的替身服务器）
        static string MapUrl(string url)
        {
            string o = GetConfig("HostOverride", "").TrimEnd('/');
            int i = url.IndexOf("://", StringComparison.Ordinal);
            return o.Length == 0 || i < 0 ? url : o + "/" + url.Substring(i + 3);
        }

        static HttpWebRequest NewRequest(string url, bool direct)
        {
            // Adds TLS 1.2 to the process-wide allowed protocols on every call without removing
            // others; the timeouts below are 20 s for the response and 30 s per read or write.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            // Every request goes through MapUrl, so HostOverride applies to all HTTP calls here as
            // well as to the curl path.
            HttpWebRequest r = (HttpWebRequest)WebRequest.Create(MapUrl(url));
            r.UserAgent = "PCL-Installer/2.12";
            r.Timeout = 20000;
            r.ReadWriteTimeout = 30000;
            // 直连 = 不走系统代理（国内网盘开着梯子反而连不上）
            r.Proxy = direct ? null : WebRequest.GetSystemWebProxy();
            return r;
        }

        /// <summary>
        /// Sends a GET, or a POST with a UTF-8 JSON body when postJson is not null, and parses the
        /// reply into dictionaries, object arrays and primitives that Field, AsArray and AsText
        /// walk. HTTP errors surface as exceptions from GetResponse, which callers catch.
        /// </summary>
        static object HttpJson(string url, string postJson, bool direct)
        {
            HttpWebRequest r = NewRequest(url, direct);
            if (postJson != null)
            {
                r.Method = "POST";
                r.ContentType = "application/json";
                byte[] b = Encoding.UTF8.GetBytes(postJson);
                using (Stream s = r.GetRequestStream()) s.Write(b, 0, b.Length);
            }
            using (WebResponse resp = r.GetResponse())
            using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                return new JavaScriptSerializer().DeserializeObject(sr.ReadToEnd());
        }

        static string ToJson(object o) { return new JavaScriptSerializer().Serialize(o); }

        // 在 JSON 对象里取一个键（不存在时为 null）
        static object Field(object o, string key)
        {
            // Returns null for a missing key or when o is not a JSON object, so chained calls like
            // Field(Field(x, a), b) tolerate gaps and end in null instead of throwing.
            IDictionary<string, object> d = o as IDictionary<string, object>;
            object v;
            return d != null && d.TryGetValue(key, out v) ? v : null;
        }

        /// <summary>
        /// Formats numbers and booleans with the invariant culture, e.g. a size of 12345 becomes
        /// "12345"; null becomes an empty string.
        /// </summary>
        static string AsText(object o) { return o == null ? "" : Convert.ToString(o, CultureInfo.InvariantCulture); }

        /// <summary>
        /// Non-array values, including null, become an empty array so the foreach loops over them
        /// simply do nothing.
        /// </summary>
        static object[] AsArray(object o) { return o as object[] ?? new object[0]; }

        /// <summary>
        /// Returns an empty string on success or the shortened error text, with ms set either way
        /// to the time until response or failure. The 10 s timeout replaces the 20 s default, and
        /// only the response is awaited; the body is not read.
        /// </summary>
        public static string DiagHttpGet(string url, bool direct, out long ms)
        {
            Stopwatch sw = Stopwatch.StartNew();
            try
            {
                HttpWebRequest r = NewRequest(url, direct);
                r.Timeout = 10000;
                using (r.GetResponse()) { }
                ms = sw.ElapsedMilliseconds;
                return "";
            }
            catch (Exception ex)
            {
                ms = sw.ElapsedMilliseconds;
                return Short(ex.Message);
            }
        }

        public static string SystemProxyInfo()
        {
            try
            {
                // Asks the system proxy what it would use for a GitHub URL; a bypass, a null
                // result or the URL itself means no proxy and is reported as a direct connection.
                Uri t = new Uri("https://github.com/");
                IWebProxy p = WebRequest.GetSystemWebProxy();
                Uri pu = p.GetProxy(t);
                return p.IsBypassed(t) || pu == null || pu == t ? "没有（直连）" : pu.ToString();
            }
            catch (Exception ex) { return "读取失败：" + Short(ex.Message); }
        }

        /// <summary>
        /// Download goes through the system proxy, while DownloadOfficial connects directly as
        /// explained in NewRequest.
        /// </summary>
        public static void Download(string url, string file, Report report) { DownloadCore(url, file, report, false); }

        public static void DownloadOfficial(string url, string file, Report report) { DownloadCore(url, file, report, true); }

        static void DownloadCore(string url, string file, Report report, bool direct)
        {
            // Streams the response to file in 64 KB chunks and checks CancelRequested before
            // writing each chunk; a cancel throws and leaves the partial file on disk for the
            // caller to remove.
            using (WebResponse resp = NewRequest(url, direct).GetResponse())
            using (Stream s = resp.GetResponseStream())
            using (FileStream fs = File.Create(file))
            {
                // ContentLength is -1 when the server sends no length, which makes pct -1 and
                // drops the total from the progress text.
                long total = resp.ContentLength, done = 0;
                byte[] buf = new byte[65536];
                // last starts at -2, a value pct never takes, so the first chunk always produces a
                // report.
                int n, last = -2, tick = 0;
                while ((n = s.Read(buf, 0, buf.Length)) > 0)
                {
                    if (CancelRequested) throw new Exception("已取消下载");
                    fs.Write(buf, 0, n);
                    done += n;
                    // Example: 5,242,880 of 20,971,520 bytes gives 25, shown as "5.0 MB / 20.0
                    // MB".
                    int pct = total > 0 ? (int)(done * 100 / total) : -1;
                    // 百分比变了或过了 0.3 秒才刷新一次界面
                    if (report != null && (pct != last || Environment.TickCount - tick > 300))
                    {
                        last = pct; tick = Environment.TickCount;
                        report(pct, "正在下载：" + (done / 1048576.0).ToString("0.0") + " MB"
                            + (total > 0 ? " / " + (total / 1048576.0).ToString("0.0") + " MB" : ""));
                    }
                }
            }
        }

        /// <summary>
        /// Alternative download through an external curl process: -L follows redirects, -f fails on
        /// HTTP errors, -s silences output. It polls every 200 ms so a cancel can kill the process,
        /// and succeeds only when curl exits with 0 and left a non-empty file. Every failure,
        /// including curl not being found, returns false.
        /// </summary>
        public static bool DownloadWithCurl(string url, string file)
        {
            try
            {
                if (CancelRequested) return false;
                ProcessStartInfo psi = new ProcessStartInfo("curl", "-L -f -s -o \"" + file + "\" \"" + MapUrl(url) + "\"");
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                using (Process p = Process.Start(psi))
                {
                    while (!p.WaitForExit(200))
                        if (CancelRequested) { try { p.Kill(); } catch { } return false; }
                    return p.ExitCode == 0 && File.Exists(file) && new FileInfo(file).Length > 0;
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Renames the download to the percent-decoded file name from the URL path, replacing any
        /// file of that name in the same folder. Names not ending in .exe and any error leave the
        /// path unchanged. Example: a URL ending "/PCL2_CE_x64.exe" turns a GUID-named temp file
        /// into PCL2_CE_x64.exe.
        /// </summary>
        public static string NormalizeDownloadedName(string file, string url)
        {
            try
            {
                string name = Uri.UnescapeDataString(Path.GetFileName(new Uri(url).AbsolutePath));
                if (!name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) return file;
                string dest = Path.Combine(Path.GetDirectoryName(file), name);
                if (File.Exists(dest)) File.Delete(dest);
                File.Move(file, dest);
                return dest;
            }
            catch { return file; }
        }

        // ===== 官方原版：作者官方网盘分享 =====

        public static string ExtractShareId(string text)
        {
            if (string.IsNullOrEmpty(text)) return "";
            // A share link anywhere in the text wins; otherwise the whole trimmed text counts as
            // an id only if it is 8 or more ASCII letters or digits, else the result is empty.
            Match m = Regex.Match(text, @"pan\.quark\.cn/s/([0-9A-Za-z]+)");
            if (m.Success) return m.Groups[1].Value;
            string t = text.Trim();
            return Regex.IsMatch(t, "^[0-9A-Za-z]{8,}$") ? t : "";
        }

        /// <summary>
        /// Three steps: find the share id (config OfficialShareId, else parsed from the notice
        /// post), exchange it for an access token, then list the share's root folder (pdir_fid=0).
        /// Any failure clears the list and puts the short message in err, so callers get a full
        /// list or an empty one. On success sc holds the id, a newline, then the token, which
        /// GetOfficialDownloadUrl needs.
        /// </summary>
        public static List<PickItem> GetOfficialFiles(out string sc, out string err)
        {
            sc = ""; err = "";
            List<PickItem> list = new List<PickItem>();
            try
            {
                string id = GetConfig("OfficialShareId", "");
                if (id.Length == 0)
                {
                    // Walks data.post.content of the notice response; any missing level yields an
                    // empty string and thus the exception below.
                    id = ExtractShareId(AsText(Field(Field(Field(HttpJson(NoticeUrl, null, true), "data"), "post"), "content")));
                    if (id.Length == 0) throw new Exception("官方公告里没有找到网盘分享链接");
                }
                Dictionary<string, object> body = new Dictionary<string, object>();
                body["pwd_id"] = id; body["passcode"] = "";
                object tk = Field(HttpJson(ShareApi + "token", ToJson(body), true), "data");
                string st = AsText(Field(tk, "stoken"));
                if (st.Length == 0) throw new Exception("分享链接已失效（没拿到访问令牌）");
                OfficialShareAuthor = AsText(Field(Field(tk, "author"), "nick_name"));
                object det = Field(HttpJson(ShareApi + "detail?pwd_id=" + Uri.EscapeDataString(id) + "&stoken=" + Uri.EscapeDataString(st) + "&pdir_fid=0", null, true), "data");
                foreach (object f in AsArray(Field(det, "list")))
                {
                    PickItem p = new PickItem();
                    p.Official = true;
                    p.Tag = AsText(Field(f, "file_name"));
                    p.Fid = AsText(Field(f, "fid"));
                    // TryParse sets size to 0 on failure, so an unparsable size is stored as 0.
                    long size; long.TryParse(AsText(Field(f, "size")), out size); p.Size = size;
                    p.VersionTag = VersionKeyFromFileName(p.Tag);
                    p.Note = ".NET Framework 4.8";
                    list.Add(p);
                }
                if (list.Count == 0) throw new Exception("官方网盘分享里没有文件");
                // Set only after the list proved non-empty, so sc stays empty on every error path.
                sc = id + "\n" + st;
            }
            catch (Exception ex)
            {
                list.Clear();
                err = Short(ex.Message);
            }
            return list;
        }

        public static string GetOfficialDownloadUrl(string sc, string fid)
        {
            // Splits the token string from GetOfficialFiles back into id and token; fewer than two
            // parts means no list was fetched. Requests a link for one fid and returns the first
            // data entry's download_url, throwing with the server's message when there is none.
            string[] p = (sc ?? "").Split('\n');
            if (p.Length < 2) throw new Exception("没有网盘访问令牌，请重新获取文件列表");
            Dictionary<string, object> body = new Dictionary<string, object>();
            body["fids"] = new string[] { fid };
            object d = HttpJson(ShareApi + "download?pwd_id=" + Uri.EscapeDataString(p[0]) + "&stoken=" + Uri.EscapeDataString(p[1]), ToJson(body), true);
            object[] arr = AsArray(Field(d, "data"));
            string url = arr.Length > 0 ? AsText(Field(arr[0], "download_url")) : "";
            if (url.Length == 0) throw new Exception("官方网盘没有给出下载地址" + (AsText(Field(d, "message")).Length > 0 ? "：" + AsText(Field(d, "message")) : ""));
            return url;
        }

        public static string VersionKeyFromFileName(string name)
        {
            // Takes the first run of dotted numbers in the name without extension, plus optional
            // "-suffix" parts. Example: "App-2.10.3-beta.zip" gives "2.10.3-beta"; a name without
            // digits separated by a dot gives an empty string.
            Match m = Regex.Match(Path.GetFileNameWithoutExtension(name ?? ""), @"\d+(\.\d+)+(-[0-9A-Za-z]+)*");
            return m.Success ? m.Value : "";
        }

        // ===== 社区版：GitHub =====

        public static List<VersionInfo> GetVersions(out string err)
        {
            err = "";
            List<VersionInfo> list = new List<VersionInfo>();
            try
            {
                // Architecture decides which asset is kept below: the first .exe whose name
                // contains "arm64" or "x64" accordingly.
                bool arm = IsArm64();
                foreach (object r in AsArray(HttpJson("https://api.github.com/repos/" + CeRepo + "/releases", null, false)))
                {
                    VersionInfo v = new VersionInfo();
                    v.Tag = AsText(Field(r, "tag_name"));
                    // Only a real JSON true marks a prerelease; a missing or non-boolean value
                    // counts as stable.
                    v.Beta = Field(r, "prerelease") is bool && (bool)Field(r, "prerelease");
                    // The first ".NET <number>" in the release notes names the required runtime,
                    // defaulting to 10; notes that mention .NET 9 give a note with 9, which
                    // CheckRuntime later parses.
                    Match m = Regex.Match(AsText(Field(r, "body")), @"\.NET\s*(\d+)");
                    v.Note = ".NET " + (m.Success ? m.Groups[1].Value : "10") + " 桌面运行时";
                    foreach (object a in AsArray(Field(r, "assets")))
                    {
                        string n = AsText(Field(a, "name"));
                        if (n.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) && n.IndexOf(arm ? "arm64" : "x64", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            v.AssetUrl = AsText(Field(a, "browser_download_url"));
                            v.AssetDigest = AsText(Field(a, "digest"));
                            break;
                        }
                    }
                    list.Add(v);
                }
                // An empty release list is treated as a failure, so the fallback below guarantees
                // at least one entry.
                if (list.Count == 0) throw new Exception("GitHub 没有返回任何版本");
            }
            catch (Exception ex)
            {
                err = Short(ex.Message);
                // 内置的常用版本（没有下载地址和哈希，按标签拼地址）
                list.Clear();
                // The fallback entries have no AssetUrl or digest, so GetAssetCandidates builds
                // the URL from the tag alone and VerifyHash reports "unknown".
                foreach (string t in new string[] { "2.12.3", "2.12.2" })
                {
                    VersionInfo v = new VersionInfo();
                    v.Tag = t; v.Note = ".NET 10 桌面运行时";
                    list.Add(v);
                }
            }
            return list;
        }

        public static VersionInfo GetLatestVersion(out string err)
        {
            // Returns the first non-prerelease in API order, else the first entry; vs[0] always
            // exists because GetVersions never returns an empty list.
            List<VersionInfo> vs = GetVersions(out err);
            foreach (VersionInfo v in vs) if (!v.Beta) return v;
            return vs[0];
        }

        public static PickItem GetDefaultPick(out string err)
        {
            // Prefers the first .zip in the share listing; when none exists or the listing fails,
            // falls back to the latest stable community release wrapped as a non-official
            // PickItem. err is empty only when the share file is used, and the community lookup's
            // own error is dropped.
            string sc, officialErr;
            foreach (PickItem f in GetOfficialFiles(out sc, out officialErr))
                if (f.Tag.ToLowerInvariant().EndsWith(".zip")) { err = ""; return f; }
            string versionErr;
            VersionInfo v = GetLatestVersion(out versionErr);
            PickItem p = new PickItem();
            p.Tag = "PCL 社区版 " + v.Tag;
            p.VersionTag = v.Tag; p.Note = v.Note; p.Ver = v;
            p.AssetUrl = v.AssetUrl; p.AssetDigest = v.AssetDigest;
            err = officialErr.Length > 0 ? officialErr : "官方网盘里没有找到安装包";
            return p;
        }

        public static List<string> GetAssetCandidates(string tag, bool arm64, string assetUrl)
        {
            // Builds download URLs in try order: the API's asset URL first when known, then one
            // assembled from tag and architecture, skipped if identical. Example: tag "2.12.3" on
            // x64 yields ".../releases/download/2.12.3/PCL2_CE_x64.exe".
            List<string> urls = new List<string>();
            if (!string.IsNullOrEmpty(assetUrl)) urls.Add(assetUrl);
            string u = "https://github.com/" + CeRepo + "/releases/download/" + tag + "/PCL2_CE_" + (arm64 ? "ARM64" : "x64") + ".exe";
            if (!urls.Contains(u)) urls.Add(u);
            return urls;
        }

        /// <summary>
        /// Lower-cased so comparisons elsewhere can use plain literals; defaults to "ask".
        /// </summary>
        public static string ProxyMode() { return GetConfig("ProxyMode", "ask").ToLowerInvariant(); }

        public static List<string> ProxyList()
        {
            // Comma-separated mirror prefixes from the config, trimmed, blanks dropped and each
            // given a trailing slash, so "a.example, b.example/" becomes "a.example/" and
            // "b.example/". The built-in prefixes are used only when the setting yields nothing.
            List<string> list = new List<string>();
            foreach (string p in GetConfig("ProxyList", "").Split(','))
                if (p.Trim().Length > 0) list.Add(p.Trim().EndsWith("/") ? p.Trim() : p.Trim() + "/");
            if (list.Count == 0) list.AddRange(new string[] { "https://ghfast.top/", "https://gh-proxy.com/", "https://ghproxy.net/" });
            return list;
        }

        // 走了第三方镜像、又没有官方哈希可比对时不允许安装
        public static bool MirrorAllowed(bool mirrored, string digest) { return !mirrored || !string.IsNullOrEmpty(digest); }

        /// <summary>
        /// Checks the architecture of the operating system, not of the running process.
        /// </summary>
        public static bool IsArm64() { return RuntimeInformation.OSArchitecture == Architecture.Arm64; }

        // ===== 校验、安装 =====

        public static string Sha256File(string path)
        {
            // Returns the lowercase hex digest without separators, or an empty string when the
            // file cannot be read.
            try
            {
                using (SHA256 sha = SHA256.Create())
                using (FileStream fs = File.OpenRead(path))
                    return BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
            }
            catch { return ""; }
        }

        public static string VerifyHash(string path, string expected, out string detail, out string actual)
        {
            // Returns one of three codes: "unknown" when no expected hash is given, "ok" on a
            // case-insensitive match, "mismatch" otherwise. An expected value is trimmed and
            // stripped of a "sha256:" prefix first. An unreadable file gives an empty actual hash,
            // which never counts as ok.
            actual = Sha256File(path);
            if (string.IsNullOrEmpty(expected))
            {
                detail = "没有可比对的官方哈希，本地 SHA-256：" + actual;
                return "unknown";
            }
            string exp = expected.Trim();
            if (exp.StartsWith("sha256:", StringComparison.OrdinalIgnoreCase)) exp = exp.Substring(7);
            if (actual.Length > 0 && string.Equals(exp, actual, StringComparison.OrdinalIgnoreCase))
            {
                detail = "SHA-256 一致（" + actual + "）";
                return "ok";
            }
            detail = "SHA-256 不一致：本地 " + actual + "，官方 " + exp;
            return "mismatch";
        }

        public static bool IsZipFile(string path)
        {
            // Decides by content rather than extension, accepting the standard ZIP signature bytes
            // after "PK"; a file shorter than 4 bytes or an unreadable one is not a zip.
            try
            {
                byte[] b = new byte[4];
                using (FileStream fs = File.OpenRead(path))
                    if (fs.Read(b, 0, 4) < 4) return false;
                return b[0] == 'P' && b[1] == 'K' && (b[2] == 3 || b[2] == 5) && (b[3] == 4 || b[3] == 6);
            }
            catch { return false; }
        }

        public static string SignatureInfo(string exe)
        {
            try
            {
                // Reads the signer certificate of the file and shows its CN, or the whole subject
                // when no CN is found; callers test the leading character of the returned text.
                // Any failure, including an unsigned file, returns the "none" text.
                X509Certificate c = X509Certificate.CreateFromSignedFile(exe);
                Match m = Regex.Match(c.Subject, "CN=\"?([^,\"]+)");
                return "有（" + (m.Success ? m.Groups[1].Value : c.Subject) + "）";
            }
            catch { return "无（文件没有数字签名）"; }
        }

        public static string InstallPackage(string file, string dir, Report report)
        {
            // Zip is detected by content, everything else by extension: zip entries are extracted
            // one by one, a bare exe is copied and returned at once, .rar and .7z go to an
            // external 7z process. After an archive, FindLauncherExe searches dir, and a missing
            // exe throws.
            Directory.CreateDirectory(dir);
            string low = file.ToLowerInvariant();
            if (report != null) report(-1, "正在安装到：" + dir);
            if (IsZipFile(file))
            {
                string root = Path.GetFullPath(dir);
                using (ZipArchive z = ZipFile.OpenRead(file))
                    foreach (ZipArchiveEntry e in z.Entries)
                    {
                        // Each entry is resolved to a full path that must start with root, so an
                        // entry using ".." to leave the folder aborts the install.
                        string dest = Path.GetFullPath(Path.Combine(root, e.FullName));
                        if (!dest.StartsWith(root, StringComparison.OrdinalIgnoreCase)) throw new Exception("压缩包里有越出安装目录的路径：" + e.FullName);
                        // An empty Name marks a directory entry, whose full name ends with a
                        // slash.
                        if (e.Name.Length == 0) { Directory.CreateDirectory(dest); continue; }
                        Directory.CreateDirectory(Path.GetDirectoryName(dest));
                        // Overwrites existing files, so installing over an older version replaces
                        // its files.
                        e.ExtractToFile(dest, true);
                    }
            }
            else if (low.EndsWith(".exe"))
            {
                // 装的就是这个 exe（文件夹里可能还有别的版本）
                string dest = Path.Combine(dir, Path.GetFileName(file));
                File.Copy(file, dest, true);
                return dest;
            }
            else if (low.EndsWith(".rar") || low.EndsWith(".7z"))
            {
                string seven = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "7-Zip", "7z.exe");
                // Uses the archiver at its default Program Files location when present, else
                // relies on 7z being on PATH. x extracts with paths, -y answers yes to prompts,
                // and -o takes the output folder with no space after it.
                ProcessStartInfo psi = new ProcessStartInfo(File.Exists(seven) ? seven : "7z", "x -y \"-o" + dir + "\" \"" + file + "\"");
                psi.UseShellExecute = false; psi.CreateNoWindow = true;
                Process p;
                try { p = Process.Start(psi); }
                catch { throw new Exception("解压 .rar / .7z 需要 7-Zip，请先安装 7-Zip（www.7-zip.org），或者自己解压后选里面的 exe。"); }
                using (p)
                {
                    // Waits with no timeout; a nonzero exit code is reported as a damaged archive.
                    p.WaitForExit();
                    if (p.ExitCode != 0) throw new Exception("7-Zip 解压失败（退出代码 " + p.ExitCode + "），压缩包可能损坏。");
                }
            }
            else throw new Exception("不认识这个文件：只支持 .zip / .rar / .7z 压缩包或 .exe");
            string exe = FindLauncherExe(dir);
            if (exe == null) throw new Exception("安装包里没有找到 PCL 主程序（.exe）");
            return exe;
        }

        public static string FindLauncherExe(string root)
        {
            // Looks only at the top level of root: the classic exe name first, then
            // community-build names, then any name starting with PCL, each group sorted
            // case-insensitively; a match equal to this running program is skipped so the
            // installer never picks itself.
            if (!Directory.Exists(root)) return null;
            string p = Path.Combine(root, "Plain Craft Launcher 2.exe");
            if (File.Exists(p)) return p;
            foreach (string pat in new string[] { "PCL2_CE*.exe", "PCL*.exe" })
            {
                string[] f = Directory.GetFiles(root, pat);
                Array.Sort(f, StringComparer.OrdinalIgnoreCase);
                foreach (string x in f) if (!SamePath(x, ProgramPath())) return x;
            }
            return null;
        }

        static bool SamePath(string a, string b)
        {
            // Compares full paths case-insensitively after trimming trailing separators, so C:\A\
            // equals c:\a.
            return string.Equals(Path.GetFullPath(a).TrimEnd('\\', '/'), Path.GetFullPath(b).TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase);
        }

        public static string DesktopShortcutPath(string name)
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), name + ".url");
        }

        // 没有 COM 也能用：写 Internet 快捷方式（.url）
        public static void CreateShortcut(string link, string target, string workDir, string description)
        {
            // target must be an absolute path because new Uri throws otherwise; it is written as a
            // file: URL and reused as the icon source, and the description becomes a ';' comment
            // line.
            Directory.CreateDirectory(Path.GetDirectoryName(link));
            File.WriteAllText(link, "[InternetShortcut]\r\nURL=" + new Uri(target).AbsoluteUri + "\r\nWorkingDirectory=" + workDir
                + "\r\nIconFile=" + target + "\r\nIconIndex=0\r\n; " + description + "\r\n", Encoding.UTF8);
        }

        // ===== 卸载 =====

        public static List<string> ListLauncherFiles(string dir)
        {
            // Collects top-level exe files whose names start with PCL or the classic launcher
            // name, except this program, plus the desktop shortcut when present. An error stops
            // the scan and returns what was found so far.
            List<string> list = new List<string>();
            try
            {
                if (Directory.Exists(dir))
                    foreach (string f in Directory.GetFiles(dir, "*.exe"))
                    {
                        string n = Path.GetFileName(f);
                        if ((n.StartsWith("PCL", StringComparison.OrdinalIgnoreCase) || n.StartsWith("Plain Craft Launcher", StringComparison.OrdinalIgnoreCase))
                            && !SamePath(f, ProgramPath())) list.Add(f);
                    }
                string lnk = DesktopShortcutPath(ShortcutName);
                if (File.Exists(lnk)) list.Add(lnk);
            }
            catch { }
            return list;
        }

        // 删除文件或文件夹；recycle 时尽量放进回收站，做不到就直接删
        internal static bool DeletePath(string path, bool recycle)
        {
            // A path that is already gone counts as success. With recycle, errors from the
            // recycle-bin attempt are ignored and anything left is then deleted permanently, so
            // the result says only whether the path is gone, not where it went.
            try
            {
                bool isDir = Directory.Exists(path);
                if (!isDir && !File.Exists(path)) return true;
                if (recycle)
                {
                    try
                    {
                        if (isDir) FileSystem.DeleteDirectory(path, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);
                        else FileSystem.DeleteFile(path, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);
                    }
                    catch { }
                }
                if (Directory.Exists(path)) Directory.Delete(path, true);
                else if (File.Exists(path)) File.Delete(path);
                return true;
            }
            catch { return false; }
        }

        public static string UninstallLauncher(string dir, bool deleteAll, bool recycle)
        {
            // deleteAll removes the shortcut and the whole folder; otherwise only the files from
            // ListLauncherFiles are deleted and counted, leaving everything else in the folder.
            // This method does not call IsProtectedUninstallTarget on dir.
            string how = recycle ? "（已放进回收站）" : "（已永久删除）";
            if (deleteAll)
            {
                // The shortcut's result is ignored; only the folder outcome is reported.
                DeletePath(DesktopShortcutPath(ShortcutName), recycle);
                return DeletePath(dir, recycle) ? "已删除整个文件夹" + how + "：" + dir + "\r\n"
                                                 : "整个文件夹没删干净（可能有文件正在使用）：" + dir + "\r\n";
            }
            int ok = 0, fail = 0;
            foreach (string f in ListLauncherFiles(dir)) if (DeletePath(f, recycle)) ok++; else fail++;
            return "已删除 " + ok + " 个启动器文件" + how + (fail > 0 ? "，" + fail + " 个删不掉（可能正在运行）" : "") + "，游戏和存档没动。\r\n";
        }

        public static string UninstallOwnData(bool logs, bool agreement)
        {
            // Deletes permanently, never via the recycle bin; each part is reported only if its
            // folder existed, so an empty result means nothing was selected or nothing was there.
            StringBuilder sb = new StringBuilder();
            if (logs)
            {
                string d = Path.GetDirectoryName(LogPath());
                // The log folder also holds the temp downloads from TempFile, so they go with it;
                // the path is masked in the message.
                if (Directory.Exists(d)) sb.Append(DeletePath(d, false) ? "已删除日志和下载临时文件：" : "日志文件夹没删干净：").Append(Mask(d)).Append("\r\n");
            }
            if (agreement)
            {
                string d = Path.GetDirectoryName(AgreementPath());
                if (Directory.Exists(d)) sb.Append(DeletePath(d, false) ? "已删除用户协议同意记录\r\n" : "用户协议同意记录没删掉\r\n");
            }
            return sb.ToString();
        }

        public static bool IsProtectedUninstallTarget(string dir)
        {
            // Returns true, meaning refuse, for blank input, a drive root, any listed system or
            // user folder, or any folder that contains one of them; e.g. C:\Users is refused
            // because the profile lies beneath it, while D:\PCL is allowed. Any error also counts
            // as protected.
            try
            {
                if (string.IsNullOrWhiteSpace(dir)) return true;
                string full = Path.GetFullPath(dir).TrimEnd('\\', '/');
                if (full.Length == 0 || SamePath(full, Path.GetPathRoot(Path.GetFullPath(dir)))) return true;
                string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                List<string> keep = new List<string>();
                foreach (Environment.SpecialFolder f in new Environment.SpecialFolder[] {
                    Environment.SpecialFolder.Windows, Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86,
                    Environment.SpecialFolder.UserProfile, Environment.SpecialFolder.DesktopDirectory, Environment.SpecialFolder.MyDocuments })
                    keep.Add(Environment.GetFolderPath(f));
                if (home.Length > 0) keep.Add(Path.Combine(home, "Downloads"));
                foreach (string k in keep)
                {
                    if (k.Length == 0) continue;
                    string nk = Path.GetFullPath(k).TrimEnd('\\', '/');
                    // The separator appended to full keeps D:\Pro from matching as a parent of
                    // D:\Program Files.
                    if (SamePath(full, nk) || nk.StartsWith(full + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) return true;
                }
                return false;
            }
            catch { return true; }
        }

        // 把程序复制到临时目录，用 --cleanup 在本程序退出后删掉这些路径
        public static bool StartSelfCleanup(List<string> list, out string note)
        {
            try
            {
                // The copy runs from the temp folder, so the original exe can itself be among the
                // paths to delete.
                string copy = Path.Combine(Path.GetTempPath(), "PCL-cleanup-" + Guid.NewGuid().ToString("N") + ".exe");
                File.Copy(ProgramPath(), copy, true);
                // The current process id comes first, then each path wrapped in quotes.
                StringBuilder args = new StringBuilder("--cleanup " + Process.GetCurrentProcess().Id);
                foreach (string p in list) args.Append(" \"" + p + "\"");
                ProcessStartInfo psi = new ProcessStartInfo(copy, args.ToString());
                psi.UseShellExecute = false; psi.CreateNoWindow = true;
                psi.WorkingDirectory = Path.GetTempPath();
                Process.Start(psi);
                note = "已安排后台任务：本程序关闭后删除这 " + list.Count + " 项（尽量放进回收站）。";
                return true;
            }
            catch (Exception ex)
            {
                note = "没能安排后台删除（" + Short(ex.Message) + "），请关闭本程序后自己删除。";
                return false;
            }
        }

        // ===== 运行库 =====

        public static bool IsNetFramework48Installed()
        {
            // Reads the Release value under the full v4 setup key; values at or above the
            // threshold below count as 4.8 or later, and a missing key or any error counts as not
            // installed.
            try
            {
                using (RegistryKey k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full"))
                    return k != null && Convert.ToInt32(k.GetValue("Release", 0)) >= 528040;
            }
            catch { return false; }
        }

        /// <summary>
        /// Returns null when note names no runtime or the named one is present, otherwise the
        /// display name of what to install. A Framework note uses the registry check; a ".NET N"
        /// note looks for a folder starting with "N." under the desktop runtime folder in Program
        /// Files only. Example: ".NET 10" is satisfied by a 10.0.1 folder but not by 1.0.
        /// </summary>
        public static string CheckRuntime(string note)
        {
            if (string.IsNullOrEmpty(note)) return null;
            if (note.IndexOf(".NET Framework 4.8", StringComparison.OrdinalIgnoreCase) >= 0)
                return IsNetFramework48Installed() ? null : ".NET Framework 4.8";
            Match m = Regex.Match(note, @"\.NET\s*(\d+)");
            if (!m.Success) return null;
            try
            {
                string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "dotnet", "shared", "Microsoft.WindowsDesktop.App");
                if (Directory.Exists(root))
                    foreach (string d in Directory.GetDirectories(root))
                        if (Path.GetFileName(d).StartsWith(m.Groups[1].Value + ".")) return null;
            }
            catch { }
            return ".NET " + m.Groups[1].Value + " 桌面运行时";
        }

        public static void InstallRuntime(string name, Report report, out string msg)
        {
            // Downloads the installer to a temp exe and runs it elevated with quiet arguments,
            // waiting for it to end. Framework installers come from the share, using the first
            // file whose name starts with ndp48; other runtimes come from the Microsoft redirect
            // for that major version and architecture. The temp file is removed only after
            // success; a failure throws before the delete and leaves it in the temp folder.
            string file = TempFile(".exe"), args;
            if (name.IndexOf("Framework", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // .NET Framework 4.8 安装包也放在 PCL 作者的官方网盘里
                string sc, err;
                PickItem nd = null;
                foreach (PickItem f in GetOfficialFiles(out sc, out err))
                    if (f.Tag.StartsWith("ndp48", StringComparison.OrdinalIgnoreCase)) { nd = f; break; }
                if (nd == null) throw new Exception("官方网盘里没有找到 .NET Framework 4.8 安装包" + (err.Length > 0 ? "（" + err + "）" : ""));
                if (report != null) report(0, "正在从官方网盘下载 " + nd.Tag + " ...");
                DownloadOfficial(GetOfficialDownloadUrl(sc, nd.Fid), file, report);
                args = "/q /norestart";
            }
            else
            {
                Match m = Regex.Match(name, @"\.NET\s*(\d+)");
                if (!m.Success) throw new Exception("不认识的运行库：" + name);
                if (report != null) report(0, "正在从微软官方地址下载 " + name + " ...");
                // Example: ".NET 10" on x64 requests
                // .../dotnet/10.0/windowsdesktop-runtime-win-x64.exe.
                Download("https://aka.ms/dotnet/" + m.Groups[1].Value + ".0/windowsdesktop-runtime-win-" + (IsArm64() ? "arm64" : "x64") + ".exe", file, report);
                args = "/install /quiet /norestart";
            }
            if (report != null) report(-1, "正在安装 " + name + "（弹出系统授权窗口时点“是”）...");
            ProcessStartInfo psi = new ProcessStartInfo(file, args);
            psi.UseShellExecute = true;
            // runas with shell execute triggers the elevation prompt; declining it makes
            // Process.Start throw.
            psi.Verb = "runas";
            using (Process p = Process.Start(psi))
            {
                p.WaitForExit();
                // 3010 = 装好了，重启电脑后生效
                if (p.ExitCode != 0 && p.ExitCode != 3010) throw new Exception(name + " 安装程序返回错误（退出代码 " + p.ExitCode + "）");
                msg = name + " 安装完成（退出代码 " + p.ExitCode + (p.ExitCode == 3010 ? "，重启电脑后生效" : "") + "）。";
            }
            try { File.Delete(file); } catch { }
        }

        // ===== 本程序的更新 =====

        public static UpdateInfo FetchUpdate(out string err)
        {
            // Reads the latest release of the update repository; the first .exe asset supplies Url
            // and its digest with the "sha256:" prefix removed. A release without a tag is an
            // error, and any error returns null with err set.
            err = "";
            try
            {
                object r = HttpJson("https://api.github.com/repos/" + UpdateRepo + "/releases/latest", null, false);
                UpdateInfo u = new UpdateInfo();
                u.Version = AsText(Field(r, "tag_name"));
                u.VersionText = AsText(Field(r, "name"));
                u.Notes = AsText(Field(r, "body"));
                foreach (object a in AsArray(Field(r, "assets")))
                    if (AsText(Field(a, "name")).EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                    {
                        u.Url = AsText(Field(a, "browser_download_url"));
                        u.Sha256 = Regex.Replace(AsText(Field(a, "digest")), "^sha256:", "", RegexOptions.IgnoreCase);
                        break;
                    }
                if (u.Version.Length == 0) throw new Exception("发布信息里没有版本号");
                return u;
            }
            catch (Exception ex)
            {
                err = Short(ex.Message);
                return null;
            }
        }

        public static string UpdateSiteUrl() { return "https://github.com/" + UpdateRepo + "/releases"; }

        static Version Full(Version v) { return new Version(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0)); }

        public static bool IsNewer(string v)
        {
            Match m = Regex.Match((v ?? "").Trim().TrimStart('v', 'V'), @"^\d+(\.\d+){0,3}");
            if (!m.Success) return false;
            Version mine = new Version(typeof(Core).Assembly.GetCustomAttribute<AssemblyFileVersionAttribute>().Version);
            return Full(new Version(m.Value.Contains(".") ? m.Value : m.Value + ".0")) > Full(mine);
        }

        public static bool ApplyUpdate(UpdateInfo u, Report report, out string msg, out string newFile)
        {
            // Refuses without a published SHA-256, downloads to a temp file, requires an exact
            // hash match and asks through AskProceedUnverified when the file is unsigned. The
            // running exe is then renamed to .old to free its path and the new file is copied in;
            // CleanupUpdateLeftovers removes the .old file on a later run. newFile is always the
            // program's own path.
            string self = ProgramPath(), old = self + ".old", tmp = TempFile(".exe");
            bool moved = false;
            newFile = self;
            try
            {
                if (string.IsNullOrEmpty(u.Sha256)) throw new Exception("这个版本没有公布 SHA-256，没法校验，为安全起见不自动更新。");
                if (string.IsNullOrEmpty(u.Url)) throw new Exception("发布里没有找到程序文件。");
                Download(u.Url, tmp, report);
                string detail, actual;
                if (VerifyHash(tmp, u.Sha256, out detail, out actual) != "ok") throw new Exception("下载的文件校验没通过：" + detail);
                string sig = SignatureInfo(tmp);
                if (!sig.StartsWith("有") && (AskProceedUnverified == null || !AskProceedUnverified(
                        "新版本文件没有数字签名。\r\nSHA-256 和发布页公布的一致：" + actual + "\r\n\r\n仍然要更新吗？")))
                    throw new Exception("新版本没有数字签名，已取消更新。");
                // A .old file from an earlier update is removed first so the move cannot collide
                // with it.
                if (File.Exists(old)) File.Delete(old);
                File.Move(self, old);
                moved = true;
                File.Copy(tmp, self, true);
                msg = "已更新到 " + (u.VersionText.Length > 0 ? u.VersionText : u.Version) + "，关掉本程序再打开就是新版本：" + self;
                return true;
            }
            catch (Exception ex)
            {
                // 出错就把旧程序放回原位
                if (moved) try { if (File.Exists(self)) File.Delete(self); File.Move(old, self); } catch { }
                msg = "更新失败：" + ex.Message + "（当前版本不受影响）";
                return false;
            }
            finally { try { File.Delete(tmp); } catch { } }
        }

        public static void CleanupUpdateLeftovers()
        {
            // Deletes the .old copy left by ApplyUpdate; failure, for example while that file is
            // still in use, is ignored.
            try { string old = ProgramPath() + ".old"; if (File.Exists(old)) File.Delete(old); } catch { }
        }

        // 模式 ①：把 PCL 的下载源切到官方源（镜像源被举报/拦截时原版游戏下不了）
        public static bool RepairGameDownload(out string msg)
        {
            try
            {
                // CreateSubKey opens the per-user key or creates it, so this works before the
                // launcher has saved any settings; both values are set to the string "2" and their
                // previous values are listed in the message.
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(@"Software\PCL"))
                {
                    StringBuilder sb = new StringBuilder("已把 PCL 的下载源改成官方源：\r\n");
                    foreach (string n in new string[] { "ToolDownloadSource", "ToolDownloadVersion" })
                    {
                        string was = AsText(k.GetValue(n));
                        k.SetValue(n, "2");
                        sb.Append("  " + n + "：" + (was.Length > 0 ? was : "未设置") + " → 2\r\n");
                    }
                    msg = sb.Append("\r\n请关掉 PCL 再重新打开，然后再下载原版游戏。").ToString();
                    return true;
                }
            }
            catch (Exception ex)
            {
                msg = "修复失败：" + ex.Message;
                return false;
            }
        }

        // ===== 诊断报告 =====

        public static string BuildDiagnostics()
        {
            // Assembles a plain-text report in fixed sections: system, runtimes, network settings,
            // this program's path, version and hash, the raw config file and the last 80 log
            // lines. A failed config or log read just leaves that section short, and the whole
            // text goes through Mask at the end.
            StringBuilder sb = new StringBuilder();
            sb.Append("===== PCL一键安装助手 诊断报告 " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " =====\r\n\r\n");
            sb.Append("[系统]\r\n" + Environment.OSVersion + "，" + RuntimeInformation.OSDescription + "，架构 " + RuntimeInformation.OSArchitecture + "\r\n\r\n");
            // Reuses CheckRuntime with a fixed .NET 10 note, where null means installed.
            string nd = CheckRuntime(".NET 10 桌面运行时");
            sb.Append("[运行库]\r\n.NET Framework 4.8：" + (IsNetFramework48Installed() ? "已安装" : "未安装")
                + "\r\n.NET 10 桌面运行时：" + (nd == null ? "已安装" : "未安装") + "\r\n\r\n");
            sb.Append("[网络]\r\n系统代理：" + SystemProxyInfo() + "\r\nProxyMode：" + ProxyMode()
                + "\r\n镜像列表：" + string.Join("、", ProxyList().ToArray()) + "\r\n\r\n");
            string self = ProgramPath();
            sb.Append("[程序]\r\n路径：" + self + "\r\n版本：" + FileVersionInfo.GetVersionInfo(self).FileVersion + "\r\nSHA-256：" + Sha256File(self) + "\r\n\r\n");
            sb.Append("[配置 " + Path.GetFileName(ConfigPath()) + "]\r\n");
            try { sb.Append(File.Exists(ConfigPath()) ? File.ReadAllText(ConfigPath(), Encoding.UTF8) : "（没有配置文件）").Append("\r\n\r\n"); } catch { }
            sb.Append("[日志（最近 80 行）]\r\n");
            try
            {
                string[] lines = File.Exists(LogPath()) ? File.ReadAllLines(LogPath(), Encoding.UTF8) : new string[] { "（没有日志文件）" };
                // Starts at max(0, n - 80), so a 30-line log is copied whole and a 500-line log
                // from index 420 on.
                for (int i = Math.Max(0, lines.Length - 80); i < lines.Length; i++) sb.Append(lines[i]).Append("\r\n");
            }
            catch { }
            return Mask(sb.ToString());
        }
    }
}
