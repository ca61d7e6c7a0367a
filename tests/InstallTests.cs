/*
 * Tests a patch installer that is loaded by reflection, driving its Main either silently with
 * "--install" and an exe path or through its dialogs, and checking the exit code (0 built, 1
 * cancelled, 2 refused) and the resulting NightBird_CN copy. Each constructor builds a fake game
 * in a fresh temp folder and writes digests of those fixtures straight into the installer's own
 * static Hashes table. It then writes a zip patch (NightBird.dat) into the installer's Root. Diff
 * entries rebuild scripts from copy and literal records, and every other "out/" key ships as a
 * whole file. Dispose removes the target, the patch and the temp folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using Xunit;

// The tests share the installer's folder (Root), so they run one at a time within this class.
public class InstallTests : IDisposable
{
    private static readonly Type Patch = Type.GetType("NightBirdPatch, NightBirdPatch", true);
    /// <summary>
    /// This is the installer's own static table, so its entries persist across test instances; each
    /// constructor overwrites every key it relies on before the patch is written.
    /// </summary>
    private static readonly Dictionary<string, string> Hashes =
        (Dictionary<string, string>)Patch.GetField("Hashes", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
    private static readonly string Root = (string)Patch.GetField("Root", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
    private static readonly string Target = Path.Combine(Root, "NightBird_CN");
    private static readonly string Dat = Path.Combine(Root, "NightBird.dat");

    /// <summary>
    /// A new GUID per instance gives each test an unused game folder.
    /// </summary>
    private readonly string game = Path.Combine(Path.GetTempPath(), "NB-game-" + Guid.NewGuid().ToString("N"));
    private readonly string exe;
    /// <summary>
    /// Both maps are keyed by the file's path in the target: expected holds the bytes the install
    /// must produce, and diffs holds the encoded diff for keys that are patched rather than
    /// replaced.
    /// </summary>
    private readonly Dictionary<string, byte[]> expected = new Dictionary<string, byte[]>();
    private readonly Dictionary<string, byte[]> diffs = new Dictionary<string, byte[]>();

    public InstallTests()
    {
        Directory.CreateDirectory(Path.Combine(game, "dll"));
        exe = Path.Combine(game, "game.exe");
        Hashes["game"] = Write(exe, Encoding.UTF8.GetBytes("MZ game"));
        // ToList takes a snapshot of the keys, because assigning into Hashes while enumerating its
        // live key view would throw. Each dll gets distinct content built from its own key.
        foreach (string key in Hashes.Keys.Where(k => k.StartsWith("dll/")).ToList())
            Hashes[key] = Write(Path.Combine(game, key), Encoding.UTF8.GetBytes("original " + key));
        File.WriteAllText(Path.Combine(game, "read me.txt"), "read me");

        // 00.ns2 is larger than Apply's 64 KiB buffer, so its first copy record loops in Transfer.
        byte[] ns2 = new byte[150000];
        // Seed 1 makes the random script reproducible between runs.
        new Random(1).NextBytes(ns2);
        Hashes["00.ns2"] = Write(Path.Combine(game, "00.ns2"), ns2);
        byte[] nscript = Encoding.UTF8.GetBytes("*define\ngame\n*start\nend\n");
        Hashes["nscript.dat"] = Write(Path.Combine(game, "nscript.dat"), nscript);

        // Copy records out of order with a literal between them.
        Script("00.ns2", ns2, new[] { 70000, 80000 }, Encoding.UTF8.GetBytes("夜鸟"), new[] { 100, 0 });
        // Copies 8 bytes from offset 13, which starts at "*start", then the literal, then 13 bytes
        // from offset 0, which is "*define\ngame\n".
        Script("nscript.dat", nscript, new[] { 8, 13 }, Encoding.UTF8.GetBytes("中文\n"), new[] { 13, 0 });
        // Any "out/" key left without a diff is given a generated replacement file named by the
        // text after "out/", and its digest is taken from those bytes.
        foreach (string key in Hashes.Keys.Where(k => k.StartsWith("out/") && !diffs.ContainsKey(k.Substring(4))).ToList())
        {
            expected[key.Substring(4)] = Encoding.UTF8.GetBytes("translated " + key);
            Hashes[key] = Digest(expected[key.Substring(4)]);
        }
        // The patch goes last so that its digest covers every entry prepared above.
        WritePatch();
    }

    public void Dispose()
    {
        // The target may be a directory or, after ExistingTargetIsLeftAsItWas, a plain file, so
        // both forms are removed.
        if (Directory.Exists(Target))
            Directory.Delete(Target, true);
        File.Delete(Target);
        File.Delete(Dat);
        Directory.Delete(game, true);
    }

    /// <summary>
    /// Produces lowercase hex without dashes, which is 64 characters for SHA-256.
    /// </summary>
    private static string Digest(byte[] data)
    {
        using (SHA256 sha = SHA256.Create())
            return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
    }

    private static string Write(string path, byte[] data)
    {
        File.WriteAllBytes(path, data);
        return Digest(data);
    }

    // Encodes records in Apply's format: int[] { count, offset } copies from source, byte[] is a literal.
    private void Script(string key, byte[] source, params object[] records)
    {
        // Each count or offset is a 4-byte little-endian Int32 from BinaryWriter. A literal is
        // marked by a negated length, so a 6-byte literal is written as -6 followed by its bytes.
        var diff = new MemoryStream();
        var output = new MemoryStream();
        var writer = new BinaryWriter(diff);
        foreach (object record in records)
        {
            if (record is int[] copy)
            {
                writer.Write(copy[0]);
                writer.Write(copy[1]);
                // The record order is { count, offset }, but Stream.Write takes the offset before
                // the count.
                output.Write(source, copy[1], copy[0]);
            }
            else
            {
                byte[] literal = (byte[])record;
                writer.Write(-literal.Length);
                writer.Write(literal);
                output.Write(literal, 0, literal.Length);
            }
        }
        diffs[key] = diff.ToArray();
        expected[key] = output.ToArray();
        Hashes["out/" + key] = Digest(expected[key]);
    }

    private void WritePatch()
    {
        // Create mode needs Dat not to exist yet, which is why RefusedDiffRecordsLeaveNothing
        // deletes it before rewriting.
        using (ZipArchive zip = ZipFile.Open(Dat, ZipArchiveMode.Create))
        {
            // Diffs are stored as "<name>.diff", and whole files are stored under their plain
            // names.
            foreach (var diff in diffs)
                using (Stream entry = zip.CreateEntry(diff.Key + ".diff").Open())
                    entry.Write(diff.Value, 0, diff.Value.Length);
            foreach (var file in expected.Where(f => !diffs.ContainsKey(f.Key)))
                using (Stream entry = zip.CreateEntry(file.Key).Open())
                    entry.Write(file.Value, 0, file.Value.Length);
        }
        // This runs after the using block so that the archive is complete on disk before it is
        // hashed.
        Hashes["patch"] = Digest(File.ReadAllBytes(Dat));
    }

    private static int Main(params string[] args)
    {
        // A failure inside the installer surfaces here as a TargetInvocationException, not as an
        // exit code.
        return (int)Patch.GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { args });
    }

    private static string[] RootEntries()
    {
        // Sorting lets the before and after snapshots compare equal whatever order the file system
        // lists entries in.
        return Directory.GetFileSystemEntries(Root).OrderBy(e => e).ToArray();
    }

    private static IEnumerable<Control> All(Control parent)
    {
        foreach (Control child in parent.Controls)
        {
            yield return child;
            foreach (Control inner in All(child))
                yield return inner;
        }
    }

    private static void Click(Form form, string button)
    {
        // Mnemonic ampersands are removed before matching, and First throws if no button has that
        // text.
        All(form).OfType<Button>().First(b => b.Text.Replace("&", "") == button).PerformClick();
    }

    // Runs Main with no arguments while Application.Idle answers Mono's dialogs: the file dialog
    // (the form with an empty file-name ComboBox) gets "Cancel", or the game folder and "Open", then
    // the exe and "Open", as a user gets past a start folder that no longer exists (Mono keeps the
    // last one in ~/.mono/mwf_config); every message box gets "OK".
    private int Interactive(bool cancel)
    {
        // Idle fires repeatedly, so this set makes sure each form is answered once.
        var handled = new HashSet<Form>();
        EventHandler idle = (sender, e) =>
        {
            foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
            {
                if (!form.Visible || !handled.Add(form))
                    continue;
                // Only the file dialog has an empty ComboBox; any other visible form is treated as
                // a message box.
                ComboBox name = All(form).OfType<ComboBox>().FirstOrDefault(c => c.Text == "");
                string button = name == null ? "OK" : cancel ? "Cancel" : "Open";
                if (name != null && !cancel)
                {
                    // Opening the folder first navigates there, and the exe path is left in the
                    // box for the Open click below.
                    name.Text = game;
                    Click(form, "Open");
                    name.Text = exe;
                }
                Click(form, button);
            }
        };
        Application.Idle += idle;
        // The handler is removed in finally so that it cannot answer dialogs in later tests.
        try { return Main(); }
        finally { Application.Idle -= idle; }
    }

    private void AssertInstalled()
    {
        Assert.Equal(File.ReadAllBytes(exe), File.ReadAllBytes(Path.Combine(Target, "NightBird_CN.exe")));
        // The copy must include an empty savedata folder.
        Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(Target, "savedata")));
        foreach (string key in Hashes.Keys.Where(k => k.StartsWith("dll/")))
            Assert.Equal(File.ReadAllBytes(Path.Combine(game, key)), File.ReadAllBytes(Path.Combine(Target, key)));
        foreach (var file in expected)
            Assert.Equal(file.Value, File.ReadAllBytes(Path.Combine(Target, file.Key)));
        Assert.Equal("read me", File.ReadAllText(Path.Combine(Target, "read me.txt")));
        // A successful run must also leave no staging folders behind.
        Assert.Empty(Directory.GetDirectories(Root, "NB-*.tmp"));
    }

    private void AssertNothingBuilt()
    {
        Assert.False(Directory.Exists(Target) || File.Exists(Target));
        Assert.Empty(Directory.GetDirectories(Root, "NB-*.tmp"));
    }

    [Fact]
    public void SilentInstallBuildsTheTranslatedCopy()
    {
        Assert.Equal(0, Main("--install", exe));
        AssertInstalled();
    }

    [Fact]
    public void InteractiveInstallBuildsTheTranslatedCopy()
    {
        Assert.Equal(0, Interactive(cancel: false));
        AssertInstalled();
    }

    [Fact]
    public void InteractiveCancelWritesNothing()
    {
        // The Root listing is taken before and after the run to show that a cancel creates
        // nothing.
        string[] before = RootEntries();
        Assert.Equal(1, Interactive(cancel: true));
        Assert.Equal(before, RootEntries());
    }

    [Fact]
    public void ExistingTargetIsLeftAsItWas()
    {
        string save = Path.Combine(Target, "save1.dat");
        Directory.CreateDirectory(Target);
        File.WriteAllText(save, "progress");
        string[] before = RootEntries();
        // An existing target directory must cause a refusal that leaves the saved progress
        // untouched.
        Assert.Equal(2, Main("--install", exe));
        Assert.Equal(before, RootEntries());
        Assert.Equal(new[] { save }, Directory.GetFileSystemEntries(Target, "*", SearchOption.AllDirectories));
        Assert.Equal("progress", File.ReadAllText(save));

        Directory.Delete(Target, true);
        // A plain file at the target path is refused in the same way.
        File.WriteAllText(Target, "a file");
        before = RootEntries();
        Assert.Equal(2, Main("--install", exe));
        Assert.Equal(before, RootEntries());
        Assert.Equal("a file", File.ReadAllText(Target));
    }

    [Fact]
    public void FailedDigestStopsWithTheFileNameOnly()
    {
        // Install is called directly to read the message that Main reduces to exit code 2.
        MethodInfo install = Patch.GetMethod("Install", BindingFlags.NonPublic | BindingFlags.Static);
        string dll = Path.Combine(game, "dll", "fontext.dll");
        File.AppendAllText(dll, "changed");
        Assert.Equal(2, Main("--install", exe));
        AssertNothingBuilt();
        var error = Assert.Throws<TargetInvocationException>(() => install.Invoke(null, new object[] { exe }));
        // The message names only the failing file, not its full path.
        Assert.Equal("文件校验未通过  fontext.dll\n请选择未修改的日文原版 1.1 游戏程序。", error.InnerException.Message);

        // The hash is updated to match the changed dll, so the next failure can only come from the
        // patch digest.
        Hashes["dll/fontext.dll"] = Digest(File.ReadAllBytes(dll));
        File.AppendAllText(Dat, "changed");
        Assert.Equal(2, Main("--install", exe));
        AssertNothingBuilt();
        error = Assert.Throws<TargetInvocationException>(() => install.Invoke(null, new object[] { exe }));
        Assert.Equal("文件校验未通过  NightBird.dat\n请重新获取完整的补丁。", error.InnerException.Message);
    }

    // Each bad record follows the valid ones, so the output is complete unless Apply refuses it.
    [Theory]
    [InlineData(new[] { 0 })]                // zero count
    [InlineData(new[] { 10, 149995 })]       // copy past the end of the 150000-byte source
    [InlineData(new[] { -10, 0x01020304 })]  // 10-byte literal with only 4 bytes left in the entry
    public void RefusedDiffRecordsLeaveNothing(int[] record)
    {
        // The record's ints are appended as little-endian bytes. Example: 149995 + 10 runs past
        // 150000, and a literal length of -10 is followed by only 4 data bytes.
        diffs["00.ns2"] = diffs["00.ns2"].Concat(record.SelectMany(BitConverter.GetBytes)).ToArray();
        File.Delete(Dat);
        // Rewriting the patch refreshes the "patch" digest, so the refusal comes from applying the
        // records rather than from the archive check.
        WritePatch();
        Assert.Equal(2, Main("--install", exe));
        AssertNothingBuilt();
    }
}
