/*
 * Updates an installed copy of the game program so that it reaches the addresses in Domain and
 * IrcHost, either from a window or silently from the command line. Main picks the target and the
 * mode, and Status sorts that file by its MD5 hash. Patch then runs the pipeline: download and
 * verify UPX, unpack into a temporary folder, rewrite addresses in the raw bytes and in the
 * TFMWINDOW form resource, repack, test, and only then overwrite the target. The window runs Patch
 * on a worker thread and relaunches itself elevated with --auto when the file cannot be opened for
 * writing.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Windows.Forms;

/// <summary>
/// Holds the whole tool as static members, with the PatcherForm window nested inside. The window
/// calls back into Status, CanWrite, IsAdmin and Patch.
/// </summary>
static class FruitXPPatcher
{
    const string Title = "FruitXP";
    /// <summary>
    /// PatchDomain overwrites "fruitxp.com" in place, byte for byte, so this value must stay
    /// exactly 11 characters long.
    /// </summary>
    const string Domain = "fxp.example";
    /// <summary>
    /// Written into the IrcAddr string of the form resource by PatchDfm.
    /// </summary>
    const string IrcHost = "irc.fxp.example";
    const int IrcPort = 6667;

    /// <summary>
    /// Hash of the unmodified game program. Status uses it to report "original", and it is also
    /// checked against the backup copy.
    /// </summary>
    const string OriginalMd5 = "2e3f592221bb58a2a2ef71f9baf7239c"; // FruitXP.exe 1.6
    /// <summary>
    /// Hashes of outputs this tool produces, so an already patched file is recognised as "patched"
    /// rather than "unknown".
    /// </summary>
    static readonly string[] PatchedMd5 = {
        "d9d870b727a8fbf41f48ad1ad2a8c209",
        "286f0d25b2b77c9633f4bfa0bf1a46c9"
    };

    // UPX, the compressor the original release is packed with.
    const string UpxUrl = "https://github.com/upx/upx/releases/download/v4.2.4/upx-4.2.4-win64.zip";
    /// <summary>
    /// The zip archive is checked against this hash before it is opened, and the extracted upx.exe
    /// is checked separately against UpxSha256.
    /// </summary>
    const string UpxZipSha256 = "22e9ef20e4c72aad85e32c71cbc9c086436c179456382aa75c0c24868456a671";
    const string UpxSha256 = "b84ec2578a0a202aa84d3c41b4549dddb6dded096baa8d732b1c0cb0518c66f8"; // the upx.exe inside

    /// <summary>
    /// Maps the module for resource reading only, without running any of its code.
    /// </summary>
    const uint LOAD_LIBRARY_AS_DATAFILE = 2;
    /// <summary>
    /// Win32 resource type number for raw-data resources, which is where the game's form is stored.
    /// </summary>
    static readonly IntPtr RT_RCDATA = new IntPtr(10);

    /// <summary>
    /// SetLastError is set so that Marshal.GetLastWin32Error can report the Windows error code in
    /// exception messages.
    /// </summary>
    [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Unicode)] static extern IntPtr LoadLibraryEx(string f, IntPtr h, uint flags);
    [DllImport("kernel32", SetLastError = true)] static extern bool FreeLibrary(IntPtr h);
    [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Unicode)] static extern IntPtr FindResource(IntPtr h, string name, IntPtr type);
    [DllImport("kernel32", SetLastError = true)] static extern IntPtr LoadResource(IntPtr h, IntPtr res);
    [DllImport("kernel32", SetLastError = true)] static extern IntPtr LockResource(IntPtr h);
    [DllImport("kernel32", SetLastError = true)] static extern uint SizeofResource(IntPtr h, IntPtr res);
    /// <summary>
    /// Passing false for deleteExisting keeps every other resource in the file and replaces only
    /// the one named in UpdateResource.
    /// </summary>
    [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Unicode)] static extern IntPtr BeginUpdateResource(string f, bool deleteExisting);
    [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Unicode)] static extern bool UpdateResource(IntPtr h, IntPtr type, string name, ushort lang, byte[] data, uint size);
    [DllImport("kernel32", SetLastError = true)] static extern bool EndUpdateResource(IntPtr h, bool discard);

    [STAThread]
    static int Main(string[] args)
    {
        // Flags may appear anywhere in the argument list; they are removed before the first
        // remaining argument is taken as the path.
        bool quiet = Array.IndexOf(args, "--quiet") >= 0;
        bool auto = Array.IndexOf(args, "--auto") >= 0;
        args = Array.FindAll(args, delegate(string a) { return !a.StartsWith("--"); });

        // With no path given, FindGame is used, and its empty string makes Status report
        // "missing".
        string target = args.Length > 0 ? args[0] : FindGame();

        // Quiet mode prints only to standard error and returns 1 on any exception, for example
        // when no game file is found, and 0 otherwise.
        if (quiet)
        {
            try
            {
                string s = Status(target);
                // Only "patched" is skipped; "original" and "unknown" files are both patched.
                if (s == "patched") { Console.Error.WriteLine("already patched"); return 0; }
                Patch(target, delegate(string msg) { Console.Error.WriteLine(msg); });
                Console.Error.WriteLine("done");
                return 0;
            }
            catch (Exception ex) { Console.Error.WriteLine("error: " + ex.Message); return 1; }
        }

        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // The return value is always 0 in window mode, whatever the window's outcome.
        Application.Run(new PatcherForm(target, auto));
        return 0;
    }

    // next to this program, then the usual install places
    static string FindGame()
    {
        // The folder holding this program is searched first, so a copy placed beside the game wins
        // over installed copies.
        string here = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FruitXP.exe");
        if (File.Exists(here)) return here;

        // Both Program Files folders are tried, each combined with both install folder names,
        // giving four candidate paths.
        string[] bases = {
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) };
        string[] dirs = { "CALBETEC\\FruitXP", Title };
        foreach (string b in bases)
            foreach (string d in dirs)
            {
                string c = Path.Combine(Path.Combine(b, d), "FruitXP.exe");
                if (File.Exists(c)) return c;
            }
        return "";
    }

    /// <summary>
    /// Returns one of "missing", "original", "patched" or "unknown". The window and quiet mode both
    /// branch on these exact strings.
    /// </summary>
    internal static string Status(string exe)
    {
        if (string.IsNullOrEmpty(exe) || !File.Exists(exe)) return "missing";
        string m = Md5(File.ReadAllBytes(exe));
        if (m == OriginalMd5) return "original";
        if (Array.IndexOf(PatchedMd5, m) >= 0) return "patched";
        string bak = Path.Combine(Path.GetDirectoryName(exe), "FruitXP_original.exe");
        // Any file sitting beside an intact original backup counts as patched, even if its own
        // hash is in neither list.
        if (File.Exists(bak) && Md5(File.ReadAllBytes(bak)) == OriginalMd5) return "patched";
        return "unknown";
    }

    // can FruitXP.exe be changed: not locked, and install writable (needs admin when installed under Program Files)
    internal static bool CanWrite(string file)
    {
        // Opening for read and write with no sharing fails both when another process has the file
        // open and when the folder needs admin rights. A missing file also gives false, through
        // its IOException.
        try { using (new FileStream(file, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { } return true; }
        catch (UnauthorizedAccessException) { return false; }
        catch (IOException) { return false; }
    }

    internal static bool IsAdmin()
    {
        // Compares the current process token, so an unelevated admin account returns false.
        return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
    }

    /// <summary>
    /// The target is read once and is written only at the very end. Any exception before the final
    /// copy therefore leaves the target untouched.
    /// </summary>
    internal static void Patch(string target, Action<string> progress)
    {
        byte[] original = File.ReadAllBytes(target);

        // A unique temporary folder keeps parallel runs apart, and the finally block always
        // deletes it.
        string work = Path.Combine(Path.GetTempPath(), "fruitxp-patch-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(work);
        try
        {
            progress("Downloading UPX...");
            string upx = Path.Combine(work, "upx.exe");
            FetchUpx(upx);

            progress("Unpacking FruitXP.exe...");
            string inExe = Path.Combine(work, "in.exe"), unpacked = Path.Combine(work, "unpacked.exe");
            // UPX works only on a copy inside the temporary folder, never on the target itself.
            File.WriteAllBytes(inExe, original);
            Upx(upx, "-d -q -o \"" + unpacked + "\" \"" + inExe + "\"");

            progress("Changing the server addresses...");
            byte[] exe = File.ReadAllBytes(unpacked);
            // A count of zero means the unpacked bytes contain no recognisable address, so the run
            // stops before any resource edit.
            if (PatchDomain(exe) == 0)
                throw new Exception("no fruitxp.com addresses found - is this really FruitXP.exe?");
            File.WriteAllBytes(unpacked, exe);

            // The form has to be read from the file on disk, because the resource APIs work on
            // paths, which is why the domain edit is saved first.
            byte[] form = PatchDfm(ReadRcData(unpacked, "TFMWINDOW"), IrcHost, IrcPort);
            WriteRcData(unpacked, "TFMWINDOW", form);
            // Reading the resource back confirms that EndUpdateResource really stored the new form
            // bytes.
            if (!Equal(ReadRcData(unpacked, "TFMWINDOW"), form))
                throw new Exception("resource check failed");

            progress("Packing FruitXP.exe...");
            string outExe = Path.Combine(work, "out.exe");
            Upx(upx, "--best -q -o \"" + outExe + "\" \"" + unpacked + "\"");
            // The -t option makes UPX test the packed output, and a failed test throws through Upx
            // before the target is touched.
            Upx(upx, "-t -q \"" + outExe + "\""); // check the packed file integrity

            progress("Saving...");
            string bak = Path.Combine(Path.GetDirectoryName(target), "FruitXP_original.exe");
            // The backup is written only once, so later runs never replace the first original with
            // an already patched file.
            if (!File.Exists(bak)) File.WriteAllBytes(bak, original);
            File.Copy(outExe, target, true);
        }
        finally { try { Directory.Delete(work, true); } catch { } }
    }

    static string Sha256(byte[] data)
    {
        using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
    }

    // the official UPX zip, verified, upx.exe taken from it
    static void FetchUpx(string file)
    {
        // The OR adds TLS 1.2 to whatever protocols are already enabled. GitHub downloads need it
        // on .NET Framework 4.5, which does not enable it by default.
        ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        byte[] zip;
        try { using (WebClient w = new WebClient()) zip = w.DownloadData(UpxUrl); }
        catch (Exception e) { throw new Exception("could not download UPX from github.com (" + e.Message + ")"); }
        // Verifying the whole archive first means nothing inside an unexpected download is ever
        // read.
        if (Sha256(zip) != UpxZipSha256) throw new Exception("the downloaded UPX does not match its checksum");

        using (ZipArchive z = new ZipArchive(new MemoryStream(zip), ZipArchiveMode.Read))
        {
            // The entry path includes the archive's top-level folder, so a renamed folder gives
            // the "not found" error.
            ZipArchiveEntry e = z.GetEntry("upx-4.2.4-win64/upx.exe");
            if (e == null) throw new Exception("upx.exe not found in the UPX download");
            byte[] u;
            using (Stream s = e.Open())
            using (MemoryStream m = new MemoryStream()) { s.CopyTo(m); u = m.ToArray(); }
            // The file is written only after both hashes match.
            if (Sha256(u) != UpxSha256) throw new Exception("upx.exe does not match its checksum");
            File.WriteAllBytes(file, u);
        }
    }

    // replace every fruitxp.com in the file, as Latin-1 and as UTF-16 text,
    // keeping the letter case the file already has
    internal static int PatchDomain(byte[] data)
    {
        int n = 0;
        // Code page 28591 is Latin-1, where each character is one byte. Encoding.Unicode is
        // UTF-16LE, where "fruitxp.com" becomes 22 bytes with a zero after each letter.
        Encoding[] encs = { Encoding.GetEncoding(28591), Encoding.Unicode };
        foreach (Encoding enc in encs)
        {
            byte[] pat = enc.GetBytes("fruitxp.com"), rep = enc.GetBytes(Domain);
            // Searching resumes one byte after each match. The overwritten bytes no longer match
            // the pattern, so a replaced spot is never counted twice.
            for (int i = IndexOfIgnoreCase(data, pat, 0); i >= 0; i = IndexOfIgnoreCase(data, pat, i + 1))
            {
                // UTF-16 text starts on even offsets; an odd match spans two characters and is
                // skipped without counting.
                if (enc == Encoding.Unicode && i % 2 != 0) continue;
                // A byte is overwritten only where it differs ignoring case. For example,
                // "FruitXP.com" keeps its capital F, because 'F' and 'f' compare equal, while 'r'
                // becomes 'x'.
                for (int k = 0; k < rep.Length; k++)
                    if (char.ToLowerInvariant((char)data[i + k]) != char.ToLowerInvariant((char)rep[k]))
                        data[i + k] = rep[k];
                n++;
            }
        }
        return n;
    }

    // rewrite the IRC server address and port in the form (DFM) resource, the rest of the form untouched
    internal static byte[] PatchDfm(byte[] dfm, string host, int port)
    {
        // IrcAddr : string (type 6), followed by its length byte
        byte[] addrKey = Concat(new byte[] { 7 }, Encoding.ASCII.GetBytes("IrcAddr"), new byte[] { 6 });
        // DFM property names are stored as a length byte followed by ASCII text; 7 is the length
        // of "IrcAddr". The 6 that follows is the short-string value type.
        int i = IndexOf(dfm, addrKey, 0);
        if (i < 0) throw new Exception("IrcAddr not found in the form");

        // At lenAt sits the string's one-byte length, so the new host must be at most 255 ASCII
        // bytes. An old 10-byte value replaced by 15 bytes makes the form 5 bytes longer.
        int lenAt = i + addrKey.Length, oldLen = dfm[lenAt];
        byte[] host8 = Encoding.ASCII.GetBytes(host);
        // The form is rebuilt from three pieces: everything up to the length byte, the new length
        // and host, and everything after the old string.
        dfm = Concat(Slice(dfm, 0, lenAt),
                     new byte[] { (byte)host8.Length }, host8,
                     Slice(dfm, lenAt + 1 + oldLen, dfm.Length - lenAt - 1 - oldLen));

        // IrcPort : integer, 2=Int8 (1 byte), 3=Smallint (2 bytes), 4=Longint (4 bytes)
        byte[] portKey = Concat(new byte[] { 7 }, Encoding.ASCII.GetBytes("IrcPort"));
        // No type byte is appended to this key, because the integer type varies; it is read next.
        int j = IndexOf(dfm, portKey, 0);
        if (j < 0) throw new Exception("IrcPort not found in the form");
        int typeAt = j + portKey.Length, oldType = dfm[typeAt];
        // Maps the DFM integer type code to its value size: 2 gives 1 byte, 3 gives 2, 4 gives 4.
        // Any other code stops the patch.
        int valLen = oldType == 4 ? 4 : (oldType == 3 ? 2 : (oldType == 2 ? 1 : -1));
        if (valLen < 0) throw new Exception("unexpected IrcPort value");
        // BitConverter writes in machine order, which is little-endian on Windows, the same order
        // DFM uses. A port of 6667 becomes type 3 followed by bytes 0B 1A.
        byte[] val = port < 32768
            ? Concat(new byte[] { 3 }, BitConverter.GetBytes((short)port))   // smallint
            : Concat(new byte[] { 4 }, BitConverter.GetBytes(port));         // longint
        // The old type byte and old value are dropped and replaced by val. An old one-byte Int8
        // value therefore grows the form by one byte.
        return Concat(Slice(dfm, 0, typeAt), val, Slice(dfm, typeAt + 1 + valLen, dfm.Length - typeAt - 1 - valLen));
    }

    /// <summary>
    /// Throws if the file cannot be loaded or has no raw-data resource with that name.
    /// </summary>
    static byte[] ReadRcData(string exe, string name)
    {
        IntPtr h = LoadLibraryEx(exe, IntPtr.Zero, LOAD_LIBRARY_AS_DATAFILE);
        if (h == IntPtr.Zero) throw new Exception("cannot open " + exe);
        try
        {
            IntPtr res = FindResource(h, name, RT_RCDATA);
            if (res == IntPtr.Zero) throw new Exception("form " + name + " not found");
            uint size = SizeofResource(h, res);
            IntPtr p = LockResource(LoadResource(h, res));
            byte[] buf = new byte[size];
            // The bytes are copied out before FreeLibrary in the finally block, because the
            // resource pointer stops being valid once the module is unloaded.
            Marshal.Copy(p, buf, 0, (int)size);
            return buf;
        }
        finally { FreeLibrary(h); }
    }

    /// <summary>
    /// The file is changed on disk in place, replacing the named raw-data resource with language ID
    /// 0.
    /// </summary>
    static void WriteRcData(string exe, string name, byte[] data)
    {
        IntPtr h = BeginUpdateResource(exe, false);
        if (h == IntPtr.Zero) throw new Exception("cannot update resources (" + Marshal.GetLastWin32Error() + ")");
        if (!UpdateResource(h, RT_RCDATA, name, 0, data, (uint)data.Length))
        {
            // Passing true discards the pending update, so the file stays as it was before the
            // call.
            EndUpdateResource(h, true);
            throw new Exception("UpdateResource failed");
        }
        // Only this call with discard set to false commits the new resource to the file.
        if (!EndUpdateResource(h, false))
            throw new Exception("EndUpdateResource failed (" + Marshal.GetLastWin32Error() + ")");
    }

    /// <summary>
    /// Runs UPX hidden and throws with its combined output whenever the exit code is not zero.
    /// </summary>
    static void Upx(string upx, string arguments)
    {
        ProcessStartInfo si = new ProcessStartInfo(upx, arguments)
            {
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardError = true, RedirectStandardOutput = true
            };
        using (Process p = Process.Start(si))
        {
            // The output is collected only so that it can be shown in the exception message.
            string msg = p.StandardError.ReadToEnd() + p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            if (p.ExitCode != 0) throw new Exception("UPX: " + msg.Trim());
        }
    }

    /// <summary>
    /// Hex digest in lowercase, matching the form of the hash constants.
    /// </summary>
    static string Md5(byte[] b)
    {
        using (MD5 md5 = MD5.Create()) return BitConverter.ToString(md5.ComputeHash(b)).Replace("-", "").ToLowerInvariant();
    }

    /// <summary>
    /// Plain byte search from the given start. It returns -1 when not found, including when the
    /// needle is longer than the haystack.
    /// </summary>
    static int IndexOf(byte[] h, byte[] n, int from)
    {
        for (int i = from; i <= h.Length - n.Length; i++)
        {
            int j = 0;
            while (j < n.Length && h[i + j] == n[j]) j++;
            if (j == n.Length) return i;
        }
        return -1;
    }

    /// <summary>
    /// Same search as IndexOf, but the bytes are compared through Lower.
    /// </summary>
    static int IndexOfIgnoreCase(byte[] h, byte[] n, int from)
    {
        for (int i = from; i <= h.Length - n.Length; i++)
        {
            int j = 0;
            while (j < n.Length && Lower(h[i + j]) == Lower(n[j])) j++;
            if (j == n.Length) return i;
        }
        return -1;
    }

    /// <summary>
    /// Folds only ASCII capital letters: values 65 to 90 are shifted by 32, and every other byte is
    /// returned unchanged.
    /// </summary>
    static byte Lower(byte b) { return b >= 65 && b <= 90 ? (byte)(b + 32) : b; }

    static bool Equal(byte[] a, byte[] b)
    {
        if (a.Length != b.Length) return false;
        for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
        return true;
    }

    static byte[] Slice(byte[] a, int start, int len)
    {
        byte[] r = new byte[len];
        Buffer.BlockCopy(a, start, r, 0, len);
        return r;
    }

    static byte[] Concat(params byte[][] parts)
    {
        int n = 0;
        foreach (byte[] p in parts) n += p.Length;
        byte[] r = new byte[n];
        int o = 0;
        foreach (byte[] p in parts) { Buffer.BlockCopy(p, 0, r, o, p.Length); o += p.Length; }
        return r;
    }

    // --- the window ---------------------------------------------------------------------

    internal sealed class PatcherForm : Form
    {
        readonly TextBox pathBox;
        readonly Button browse, go;
        readonly Label status;
        readonly ProgressBar bar;
        /// <summary>
        /// Becomes true once the file is known to be patched. After that, Go launches the game, and
        /// RefreshStatus ignores later edits to the path.
        /// </summary>
        bool done;

        /// <summary>
        /// When auto is true, patching starts on its own once the window is shown. This is how the
        /// elevated relaunch continues the job.
        /// </summary>
        public PatcherForm(string path, bool auto)
        {
            Text = "FruitXP patcher";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(480, 300);
            BackColor = Color.FromArgb(74, 60, 191);
            ForeColor = Color.White;
            Font = new Font("Segoe UI", 9f);
            try { Icon = Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location); } catch { }

            Label title = new Label() { Text = Title, Font = new Font("Segoe UI", 26f, FontStyle.Bold),
                                        AutoSize = true, Location = new Point(20, 14),
                                        ForeColor = Color.FromArgb(255, 233, 36) };
            Label desc = new Label() { Text = "The fruit machine is back online! This connects your original FruitXP 1.6\n" +
                                              "to the revived servers at www." + Domain + ".",
                                       AutoSize = true, Location = new Point(23, 66) };
            Label pathLabel = new Label() { Text = "FruitXP.exe:", AutoSize = true, Location = new Point(23, 116) };
            pathBox = new TextBox() { Text = path, Location = new Point(23, 136), Size = new Size(352, 24) };
            // Every edit to the path re-hashes the file through Status to refresh the message and
            // the button.
            pathBox.TextChanged += delegate { RefreshStatus(); };
            browse = new Button() { Text = "Browse...", Location = new Point(383, 135), Size = new Size(75, 26),
                                    ForeColor = Color.Black, BackColor = SystemColors.Control };
            browse.Click += delegate { Browse(); };

            go = new Button() { Text = "Make FruitXP work again", Location = new Point(23, 178),
                                Size = new Size(435, 46), Font = new Font("Segoe UI", 13f, FontStyle.Bold),
                                ForeColor = Color.Black, BackColor = Color.FromArgb(255, 233, 36),
                                FlatStyle = FlatStyle.Flat };
            go.Click += delegate { Go(); };

            bar = new ProgressBar() { Location = new Point(23, 234), Size = new Size(435, 8),
                                      Style = ProgressBarStyle.Marquee, Visible = false };
            status = new Label() { Location = new Point(23, 246), Size = new Size(435, 20) };

            LinkLabel web = new LinkLabel() { Text = "www." + Domain, AutoSize = true, Location = new Point(23, 272),
                                              LinkColor = Color.FromArgb(175, 202, 255) };
            // Opens the site in the default browser through the shell.
            web.LinkClicked += delegate { Process.Start("https://www." + Domain + "/"); };
            Label legal = new Label() { Text = "FruitXP (c) AlneVio - this patcher contains no part of the game",
                                        AutoSize = true, Location = new Point(160, 274), ForeColor = Color.FromArgb(175, 202, 255),
                                        Font = new Font("Segoe UI", 7.5f) };

            Controls.AddRange(new Control[] { title, desc, pathLabel, pathBox, browse, go, bar, status, web, legal });
            // Sets the first status message and enables or disables the button for the initial
            // path.
            RefreshStatus();

            ActiveControl = go;
            if (auto) Shown += delegate { Go(); };
        }

        void RefreshStatus()
        {
            if (done) return;
            switch (FruitXPPatcher.Status(pathBox.Text))
            {
                case "missing": status.Text = "Install FruitXP first (FruitXPSetup16.exe), or show where FruitXP.exe is."; go.Enabled = false; break;
                case "original": status.Text = "Found the original FruitXP 1.6. Ready."; go.Enabled = true; break;
                // Turns the main button into a launcher instead of patching a second time.
                case "patched": status.Text = "This FruitXP already works with " + Domain + "."; go.Text = "Start FruitXP"; go.Enabled = true; done = true; break;
                default: status.Text = "Unknown FruitXP.exe version - patching may not work (a backup is made)."; go.Enabled = true; break;
            }
        }

        void Browse()
        {
            // The first filter entry shows only files with exactly the game program's name; the
            // second shows any program.
            using (OpenFileDialog dlg = new OpenFileDialog() { Title = "Where is FruitXP.exe?", Filter = "FruitXP.exe|FruitXP.exe|Programs|*.exe" })
            {
                // Opens the dialog in the current file's folder, but only when the typed path
                // exists.
                if (File.Exists(pathBox.Text)) dlg.InitialDirectory = Path.GetDirectoryName(pathBox.Text);
                if (dlg.ShowDialog(this) == DialogResult.OK) pathBox.Text = dlg.FileName;
            }
        }

        void Go()
        {
            string target = pathBox.Text;
            // In the done state the game is started from its own folder, because it may load files
            // relative to the working directory.
            if (done)
            {
                Process.Start(new ProcessStartInfo(target) { WorkingDirectory = Path.GetDirectoryName(target) });
                Close();
                return;
            }

            // A file that cannot be opened for writing leads to one of two outcomes: an elevated
            // relaunch, or an "in use" message when already running as admin.
            if (!FruitXPPatcher.CanWrite(target))
            {
                if (!FruitXPPatcher.IsAdmin())
                {
                    try
                    {
                        // The path is passed in quotes together with --auto, so the elevated copy
                        // opens on the same file and starts patching at once. Close only runs if
                        // the relaunch was accepted.
                        Process.Start(new ProcessStartInfo(Assembly.GetExecutingAssembly().Location,
                                                           "\"" + target + "\" --auto")
                                      { Verb = "runas", UseShellExecute = true });
                        Close();
                    }
                    catch { status.Text = "Administrator rights are needed to change this FruitXP.exe."; }
                    return;
                }
                status.Text = "FruitXP.exe is in use. Close FruitXP and try again.";
                return;
            }

            // Inputs stay disabled while the worker runs, which prevents a second patch on the
            // same file.
            go.Enabled = browse.Enabled = pathBox.Enabled = false;
            bar.Visible = true;
            // Patch runs off the UI thread so the window keeps responding while the download and
            // UPX run.
            Thread t = new Thread(delegate() {
                string error = null;
                try { FruitXPPatcher.Patch(target, delegate(string s) {
                        // Progress messages arrive on the worker thread and are handed to the UI
                        // thread through BeginInvoke before status is changed.
                        BeginInvoke(new Action(delegate { status.Text = s; }));
                    }); }
                catch (Exception ex) { error = ex.Message; }
                BeginInvoke(new Action(delegate { Finished(error); }));
            });
            // As a background thread, the worker does not keep the process alive if the window is
            // closed mid-run.
            t.IsBackground = true;
            t.Start();
        }

        /// <summary>
        /// Runs on the UI thread. A null error means success; a message means Patch threw before
        /// the target was overwritten.
        /// </summary>
        void Finished(string error)
        {
            bar.Visible = false;
            browse.Enabled = pathBox.Enabled = true;
            go.Enabled = true;
            if (error != null)
            {
                status.Text = "Something went wrong: " + error + " (FruitXP.exe was not changed)";
                return;
            }
            // Setting done makes the next click of the main button start the patched game.
            done = true;
            status.Text = "Done! FruitXP is ready. (The original is kept as FruitXP_original.exe.)";
            go.Text = "Start FruitXP";
        }
    }
}
