/*
 * Applies a binary patch to a disc image the user picks, writing a new file beside it and leaving
 * the source untouched. The form collects the image path, and Run hands the work to a background
 * worker. The worker reads the patch header, checks the source's size and MD5, copies the source,
 * overwrites regions of the copy with decompressed blocks, and then checks the copy's MD5. The
 * worker's progress and completion handlers run on the UI thread, mapping every phase onto one
 * 0–1000 bar and updating the labels. isoPath is set by the picker and read by the worker, so
 * Apply stays disabled until a file is chosen.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Windows.Forms;
using System.Drawing;
using System.Security.Cryptography;
using System.ComponentModel;

class Patcher : Form
{
    Label info, status; ProgressBar bar; Button pick, go;
    string isoPath;
    /// <summary>
    /// Resolved against the application's base directory, not the current working directory.
    /// </summary>
    string patchPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tenchu_ar.patch");

    Patcher()
    {
        Text = "تعريب Tenchu: Fatal Shadows — نادر الصالح";
        RightToLeft = RightToLeft.Yes;
        RightToLeftLayout = true;
        Font = new Font("Tahoma", 10);
        ClientSize = new Size(560, 300);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.FromArgb(24, 14, 16);
        ForeColor = Color.White;

        var title = new Label { Text = "تعريب نادر الصالح — Tenchu: Fatal Shadows",
            Font = new Font("Tahoma", 15, FontStyle.Bold), ForeColor = Color.FromArgb(230, 60, 60),
            AutoSize = false, Size = new Size(520, 40), Location = new Point(20, 15),
            TextAlign = ContentAlignment.MiddleCenter };
        info = new Label { Text = "اختر ملف اللعبة الأصلي (النسخة الأمريكية SLUS-21129) بصيغة ISO.\nسيُنشأ ملف جديد معرَّب بجانبه، والملف الأصلي لا يُمس.",
            AutoSize = false, Size = new Size(520, 60), Location = new Point(20, 65),
            TextAlign = ContentAlignment.MiddleCenter };
        pick = new Button { Text = "اختيار ملف اللعبة…", Size = new Size(240, 40), Location = new Point(290, 135),
            BackColor = Color.FromArgb(60, 30, 34), FlatStyle = FlatStyle.Flat };
        go = new Button { Text = "تطبيق التعريب", Size = new Size(240, 40), Location = new Point(30, 135),
            BackColor = Color.FromArgb(150, 20, 28), FlatStyle = FlatStyle.Flat, Enabled = false };
        // A Maximum of 1000 gives each phase a fixed slice: 0–300 verify the source, 300–600 copy,
        // 600–900 apply blocks, 900–1000 verify the output.
        bar = new ProgressBar { Size = new Size(520, 22), Location = new Point(20, 195), Maximum = 1000 };
        status = new Label { Text = "", AutoSize = false, Size = new Size(520, 50), Location = new Point(20, 228),
            TextAlign = ContentAlignment.MiddleCenter };

        Controls.AddRange(new Control[] { title, info, pick, go, bar, status });

        pick.Click += delegate {
            var d = new OpenFileDialog { Filter = "ملف ISO|*.iso|كل الملفات|*.*", Title = "اختر ملف Tenchu: Fatal Shadows الأصلي" };
            if (d.ShowDialog() == DialogResult.OK) { isoPath = d.FileName; status.Text = Path.GetFileName(isoPath); go.Enabled = true; }
        };
        go.Click += delegate { Run(); };

        // Without the patch file, picking is disabled, so Apply can never become enabled.
        if (!File.Exists(patchPath)) { status.Text = "ملف tenchu_ar.patch غير موجود بجانب البرنامج. فك الضغط كاملاً ثم أعد المحاولة."; pick.Enabled = false; }
    }

    /// <summary>
    /// Produces lower-case hex without separators, so a 16-byte MD5 becomes 32 characters; both
    /// header hashes pass through here too, so the comparisons are like for like.
    /// </summary>
    static string Hex(byte[] b) { return BitConverter.ToString(b).Replace("-", "").ToLowerInvariant(); }

    void Run()
    {
        // Both buttons are turned off for the whole run, and the completion handler re-enables
        // only picking, and only on failure.
        pick.Enabled = go.Enabled = false;
        var w = new BackgroundWorker { WorkerReportsProgress = true };
        // The clamp keeps the ProgressBar from throwing when a reported value exceeds Maximum.
        w.ProgressChanged += delegate(object s, ProgressChangedEventArgs e) { bar.Value = Math.Min(bar.Maximum, e.ProgressPercentage); status.Text = (string)e.UserState; };
        w.RunWorkerCompleted += delegate(object s, RunWorkerCompletedEventArgs e) {
            // Any exception thrown in DoWork arrives here as e.Error; Apply stays disabled until a
            // file is picked again.
            if (e.Error != null) { status.Text = e.Error.Message;
                MessageBox.Show(e.Error.Message, "تعذّر التطبيق", MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1, MessageBoxOptions.RightAlign | MessageBoxOptions.RtlReading);
                pick.Enabled = true; }
            else { status.Text = "تم! الملف المعرّب: " + e.Result;
                MessageBox.Show("تم تطبيق التعريب بنجاح.\nشغّل الملف الجديد في المحاكي:\n" + e.Result, "تعريب نادر الصالح", MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1, MessageBoxOptions.RightAlign | MessageBoxOptions.RtlReading); }
        };
        w.DoWork += delegate(object s, DoWorkEventArgs e) {
            using (var pr = new BinaryReader(File.OpenRead(patchPath)))
            {
                // Header layout: a six-character tag, two ignored bytes, the source MD5, the
                // expected result MD5, the 64-bit source size and the 32-bit record count, read
                // little-endian by BinaryReader.
                if (new string(pr.ReadChars(6)) != "TCHAR1") throw new Exception("ملف الترقيع تالف.");
                pr.ReadBytes(2);
                string origHash = Hex(pr.ReadBytes(16));
                string newHash = Hex(pr.ReadBytes(16));
                long origSize = pr.ReadInt64();
                int n = pr.ReadInt32();
                var fi = new FileInfo(isoPath);
                // The cheap size check runs before hashing the whole image.
                if (fi.Length != origSize) throw new Exception("حجم الملف لا يطابق النسخة الأمريكية الأصلية من اللعبة (SLUS-21129).");
                w.ReportProgress(0, "جاري التحقق من الملف الأصلي…");
                // For example, halfway through hashing prog is 0.5, which maps to 150 of 1000.
                string h = HashFile(isoPath, origSize, prog => w.ReportProgress((int)(prog * 300), "جاري التحقق من الملف الأصلي…"));
                if (h != origHash) throw new Exception("الملف ليس النسخة الأمريكية الأصلية غير المعدّلة (SLUS-21129). التعريب يُطبَّق عليها فقط.");
                // The output name is fixed, and File.Create in CopyWithProgress overwrites any
                // earlier result in that folder.
                string outPath = Path.Combine(Path.GetDirectoryName(isoPath), "Tenchu - Fatal Shadows (Arabic).iso");
                w.ReportProgress(300, "جاري نسخ الملف…");
                CopyWithProgress(isoPath, outPath, prog => w.ReportProgress(300 + (int)(prog * 300), "جاري نسخ الملف…"));
                using (var f = new FileStream(outPath, FileMode.Open, FileAccess.Write))
                {
                    var buf = new byte[4 << 20];
                    for (int i = 0; i < n; i++)
                    {
                        // Each record holds the target offset, the decompressed length and the
                        // stored length, followed by the stored bytes.
                        long off = pr.ReadInt64(); int rawLen = pr.ReadInt32(); int cLen = pr.ReadInt32();
                        byte[] comp = pr.ReadBytes(cLen);
                        // The first two stored bytes are skipped, and the rest is decoded as raw
                        // deflate data.
                        using (var ms = new MemoryStream(comp, 2, cLen - 2))
                        using (var ds = new DeflateStream(ms, CompressionMode.Decompress))
                        {
                            f.Position = off; int left = rawLen;
                            // Reads until rawLen bytes have been written; a stream that ends early
                            // is treated as a corrupt patch. The 4 MiB buffer is reused across
                            // records.
                            while (left > 0) { int r = ds.Read(buf, 0, Math.Min(buf.Length, left)); if (r <= 0) throw new Exception("ملف الترقيع تالف."); f.Write(buf, 0, r); left -= r; }
                        }
                        // Reports only every 200 records; for example, with n = 1000 and i = 400
                        // the bar reaches 600 + 120 = 720.
                        if (i % 200 == 0) w.ReportProgress(600 + (int)(300.0 * i / n), "جاري تطبيق التعريب…");
                    }
                }
                w.ReportProgress(900, "جاري التحقق من الملف المعرّب…");
                // origSize serves only as the progress denominator here. If the hash mismatches,
                // the output file remains on disk.
                string h2 = HashFile(outPath, origSize, prog => w.ReportProgress(900 + (int)(prog * 100), "جاري التحقق من الملف المعرّب…"));
                if (h2 != newHash) throw new Exception("فشل التحقق من الملف الناتج. أعد المحاولة.");
                e.Result = outPath;
            }
        };
        w.RunWorkerAsync();
    }

    /// <summary>
    /// Streams the file through MD5 in 8 MiB chunks so the image is never held in memory whole;
    /// size is used only for progress fractions.
    /// </summary>
    static string HashFile(string path, long size, Action<double> prog)
    {
        using (var md5 = MD5.Create())
        using (var fs = File.OpenRead(path))
        {
            var buf = new byte[8 << 20]; long done = 0; int r;
            while ((r = fs.Read(buf, 0, buf.Length)) > 0) { md5.TransformBlock(buf, 0, r, null, 0); done += r; prog((double)done / size); }
            // The zero-length final block finalizes the digest, and md5.Hash is available only
            // after this call.
            md5.TransformFinalBlock(buf, 0, 0);
            return Hex(md5.Hash);
        }
    }
    /// <summary>
    /// Copies in 8 MiB chunks, reporting the fraction of the source length copied so far.
    /// </summary>
    static void CopyWithProgress(string srcPath, string dstPath, Action<double> prog)
    {
        using (var src = File.OpenRead(srcPath))
        using (var dst = File.Create(dstPath))
        {
            var buf = new byte[8 << 20]; long done = 0; long total = src.Length; int r;
            while ((r = src.Read(buf, 0, buf.Length)) > 0) { dst.Write(buf, 0, r); done += r; prog((double)done / total); }
        }
    }

    /// <summary>
    /// WinForms and common dialogs such as OpenFileDialog require a single-threaded apartment.
    /// </summary>
    [STAThread]
    static void Main()
    {
        Application.EnableVisualStyles();
        Application.Run(new Patcher());
    }
}
