/*
 * Tests load the form type named Patcher from the Patcher assembly by reflection and drive it
 * through its real buttons and file dialog. MakeCase writes a random image into a fresh temp
 * folder and a matching or deliberately broken patch beside the test binary. Press then clicks a
 * private button while a timer answers the dialogs it raises. Results are checked through the
 * form's private fields, read with Field, and through the .iso files left in the folder. Dispose
 * closes the window and deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Windows.Forms;
using Xunit;

// One class, so the tests never run in parallel: each drives the real window on the one display.
public class PatcherTests : IDisposable
{
    /// <summary>
    /// Every test shares this one file: MakeCase overwrites it and the first test deletes it.
    /// </summary>
    static readonly string PatchPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tenchu_ar.patch");
    Form patcher;
    string dir;
    int messageBoxesClosed;

    T Field<T>(string name)
    {
        // GetField returns null for an unknown name, so a renamed field surfaces here as a
        // NullReferenceException.
        return (T)patcher.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(patcher);
    }

    void Start()
    {
        // Passing true lets a non-public constructor be used.
        patcher = (Form)Activator.CreateInstance(Assembly.Load("Patcher").GetType("Patcher"), true);
        patcher.Show();
        Application.DoEvents();
    }

    public void Dispose()
    {
        if (patcher != null) patcher.Close();
        if (dir != null) Directory.Delete(dir, true);
    }

    static IEnumerable<Control> All(Control c)
    {
        // This walks depth first, yielding each control before its descendants, so controls nested
        // inside the dialog's panels are found.
        return c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x)));
    }

    // Presses a button of the window and pumps until the condition holds; a timer answers the
    // modal file dialog with the given path and closes any message box.
    void Press(string button, string path, Func<bool> done)
    {
        var timer = new Timer { Interval = 200 };
        timer.Tick += delegate {
            foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
            {
                if (f == patcher) continue;
                var open = All(f).OfType<Button>().FirstOrDefault(b => b.Text == "Open");
                // Any other open form without an Open button is taken as a message box, then
                // closed and counted; tests wait on this count.
                if (open == null) { f.Close(); messageBoxesClosed++; continue; }
                // The focused combo box in the file dialog is taken to be its file name field.
                All(f).OfType<ComboBox>().First(c => c.Focused).Text = path;
                open.PerformClick();
            }
        };
        timer.Start();
        // The timer must already run, because this click may open a modal dialog that blocks until
        // the timer answers it.
        Field<Button>(button).PerformClick();
        // The 20-second limit turns a hang into a failed assertion.
        var until = DateTime.Now.AddSeconds(20);
        while (!done() && DateTime.Now < until) Application.DoEvents();
        timer.Dispose();
        Assert.True(done());
    }

    static byte[] Zlib(byte[] raw)
    {
        var ms = new MemoryStream();
        // These are the zlib header bytes; DeflateStream writes bare deflate data and appends no
        // Adler-32 trailer.
        ms.WriteByte(0x78); ms.WriteByte(0x9C);
        // leaveOpen keeps ms usable after disposing ds flushes the final block.
        using (var ds = new DeflateStream(ms, CompressionMode.Compress, true)) ds.Write(raw, 0, raw.Length);
        return ms.ToArray();
    }

    // Writes an image to a new folder and the patch beside the program, with the given fault or
    // none; returns the image's path and the bytes the patched copy must hold.
    string MakeCase(string fault, out byte[] expected)
    {
        // Seed 7 makes each case build the same image and blocks.
        var rnd = new Random(7);
        var image = new byte[1536 * 1024]; rnd.NextBytes(image);
        expected = (byte[])image.Clone();
        var blocks = new List<Tuple<long, byte[]>>();
        // The offsets are not in ascending order, and the blocks span 4096–74095 and
        // 900000–969999, so they never overlap.
        foreach (long off in new long[] { 900000, 4096 })
        {
            var raw = new byte[70000];
            // Each byte is i % 13 plus 0 to 2, so it lies in 0..14 and compresses well.
            for (int i = 0; i < raw.Length; i++) raw[i] = (byte)(i % 13 + rnd.Next(3));
            Array.Copy(raw, 0, expected, off, raw.Length);
            blocks.Add(Tuple.Create(off, raw));
        }
        using (var md5 = MD5.Create())
        using (var w = new BinaryWriter(File.Create(PatchPath)))
        {
            // The header holds six ASCII characters and a zero short, then the source MD5 and the
            // result MD5. After those come the length and block count, and each block's offset,
            // raw size, compressed size and data.
            w.Write((fault == "magic" ? "TCHAR0" : "TCHAR1").ToCharArray()); w.Write((short)0);
            w.Write(md5.ComputeHash(image));
            // For the "result" fault the result hash covers the unpatched image, so the finished
            // copy fails its check.
            w.Write(md5.ComputeHash(fault == "result" ? image : expected));
            w.Write((long)image.Length);
            w.Write(blocks.Count);
            foreach (var b in blocks)
            {
                byte[] z = Zlib(b.Item2);
                w.Write(b.Item1); w.Write(b.Item2.Length); w.Write(z.Length); w.Write(z);
            }
        }
        dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        Directory.CreateDirectory(dir);
        string iso = Path.Combine(dir, "game.iso");
        // The bit is flipped after both hashes are written, so the size still matches but the
        // source hash does not.
        if (fault == "md5") image[12345] ^= 1;
        // The "size" fault drops the last 2048 bytes.
        File.WriteAllBytes(iso, image.Take(image.Length - (fault == "size" ? 2048 : 0)).ToArray());
        return iso;
    }

    static string[] NewIsos(string iso)
    {
        return Directory.GetFiles(Path.GetDirectoryName(iso), "*.iso").Where(p => p != iso).ToArray();
    }

    [Fact]
    public void StartWithoutPatchDisablesPick()
    {
        File.Delete(PatchPath);
        Start();
        Assert.False(Field<Button>("pick").Enabled);
        Assert.Contains("tenchu_ar.patch", Field<Label>("status").Text);
    }

    [Fact]
    public void ChoosingImageShowsItsNameAndEnablesApply()
    {
        byte[] expected;
        string iso = MakeCase("", out expected);
        Start();
        Assert.False(Field<Button>("go").Enabled);
        Press("pick", iso, () => Field<Button>("go").Enabled);
        Assert.Equal("game.iso", Field<Label>("status").Text);
    }

    [Fact]
    public void ApplyWritesPatchedCopyBesideImage()
    {
        byte[] expected;
        string iso = MakeCase("", out expected);
        byte[] original = File.ReadAllBytes(iso);
        Start();
        Press("pick", iso, () => Field<Button>("go").Enabled);
        Press("go", iso, () => messageBoxesClosed > 0);
        string output = Assert.Single(NewIsos(iso));
        Assert.Equal(expected, File.ReadAllBytes(output));
        Assert.Equal(original, File.ReadAllBytes(iso));
        // The test expects 1000 on the bar once the patch is finished.
        Assert.Equal(1000, Field<ProgressBar>("bar").Value);
        Assert.EndsWith(output, Field<Label>("status").Text);
        Assert.False(Field<Button>("pick").Enabled || Field<Button>("go").Enabled);
    }

    [Theory]
    [InlineData("size")]
    [InlineData("md5")]
    [InlineData("magic")]
    [InlineData("result")]
    public void ApplyRejectsWrongImageOrPatch(string fault)
    {
        byte[] expected;
        string iso = MakeCase(fault, out expected);
        Start();
        Press("pick", iso, () => Field<Button>("go").Enabled);
        Press("go", iso, () => messageBoxesClosed > 0);
        // Only a result that fails its check leaves a copy behind.
        Assert.Equal(fault == "result", NewIsos(iso).Length == 1);
        Assert.NotEmpty(Field<Label>("status").Text);
        Assert.DoesNotContain(".iso", Field<Label>("status").Text);
        // After a rejection, pick is enabled again so another image can be chosen.
        Assert.True(Field<Button>("pick").Enabled);
        Assert.False(Field<Button>("go").Enabled);
    }
}
