/*
 * Builds a translated copy of a game in a new folder beside the installer, after checking the
 * chosen game executable, its data files and the patch archive against a fixed table of SHA-256
 * digests. Main gets the executable path from "--install <exe>" or from a file dialog and a
 * confirmation box, then calls Install. Install verifies every input first, builds all output in a
 * randomly named temporary folder, and moves that folder to the target only when every file has
 * passed its check. On any failure it deletes the temporary folder. Two script files are rebuilt
 * by Apply from a diff entry in the archive. Other files are copied from the game folder or
 * extracted from the archive, and each result is checked again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Windows.Forms;

internal class NightBirdPatch
{
    private const string Title = "为我啼鸣吧，夜鸟  ·  简体中文补丁 1.0";

    /// <summary>
    /// Base folder for the patch archive, the temporary folder and the target, so the output always
    /// lands beside the installer whatever the current directory is.
    /// </summary>
    private static readonly string Root = AppDomain.CurrentDomain.BaseDirectory;
    /// <summary>
    /// Install stops if a file or a directory already exists under this name.
    /// </summary>
    private static readonly string Target = Path.Combine(Root, "NightBird_CN");

    // SHA-256 digests of the original release and the patch payload.
    private static readonly Dictionary<string, string> Hashes = new Dictionary<string, string> {
        { "00.ns2", "e7a6bd1601df9fdee305dccfea74dc22282964634e65072ad9256d06b2e91cc8" },
        { "nscript.dat", "5e845a594b8267b6cb50ecf6f4c8f98fa002a846ffeeb9ccbfbeb979fa00ce60" },
        { "dll/fontext.dll", "feccf86f3cf08a2cc19dcb78f168de8f6741b29790aa4801b31b6c406ef03ea4" },
        { "dll/mouseext.dll", "7942a67f65712a9b1f2f94a7e9cc9b9b02b44117c021074acd05325b4a54f485" },
        { "dll/NSFont.dll", "155db341f8c3c1e104a3b0d5465482ed479081165a0f6515e3841f7072d3a760" },
        { "dll/nslua.dll", "317f5317c2ea2cb9e7975f36d8e72259071f0eb2b2d701d65e8b4998672edcd2" },
        { "dll/nsogg2.dll", "5c4dd0d79b92af83aa1a135f6dd06c7988d09480d1dce46aaf9fc684492780e1" },
        { "dll/nspng.dll", "c93aa17d1fabf722a65c79ba03018d9c32287e67c4a16a9a8a24ef8be06443c1" },
        { "dll/ume-tmo3.ttf", "3d7b08055449a9ebb15b795346f0194cecc6a663174bec8c143ddc418871bd42" },
        { "dll/license.html", "20032ede629a3340b457c81df0fbadb19a0a835136c63678ee1cc35bdc9b3050" },
        { "game", "7510dd41cf3774810712f0c5d13c5323b90426004d182180c4f21e26a58347a4" },
        { "patch", "5c44a0cdfb42d491e1b9b38e9ea02eb86e42e26d2ffa70c613f956f63d24c2eb" },
        { "out/00.ns2", "87989f18d449c4c29bd77e28c112c6e3912f358d593840a92876a2abfcae64e1" },
        { "out/nscript.dat", "e1d6c8935c8dd17ba7be870f1718296312fef745af42f9802007196fdd444192" },
        { "out/dll/nightbird-cn.ttf", "273bd8c9cbdfe733bec64e1e12d564a336dd307422c222a9438d85d860149c8b" },
        { "out/menu_cn/appendix.png", "12fbd92ce20d57152b37ff1d89e741392008fab8d35c8626b26ab74e9c3d0577" },
        { "out/menu_cn/chapter01.png", "3951da5f2b1cdb58e7f496c45898691a77d942d84fe3ce1af8a12e54dbf4404a" },
        { "out/menu_cn/chapter02.png", "8b5e6c5fc228ffe17298929805a0b5b340b69f44568134606fab3bcda4672ca8" },
        { "out/menu_cn/con_fullsc1.png", "5c781e9551e26dfc1b088c8206ed12a1f3b1752f0a5a7a5418275aa882496026" },
        { "out/menu_cn/con_fullsc2.png", "895905954e69fe3586f5c52bffa6dd97fdecd5b82185804be2b7d573f2f6759a" },
        { "out/menu_cn/con_ikkatsu1.png", "e3d8d861a67cb17d516a2d10acc6455db33d15b75750f52f0f05511c0b603c83" },
        { "out/menu_cn/con_ikkatsu2.png", "9512ffd9c71e7e9b53a1560a1b7cad46e25c93fc5bafc0eb5f69d687eb6af964" },
        { "out/menu_cn/con_reset.png", "e5c1ad28984bca42f3450aee862172723482d3be6b1ea6f1ee53df70360e7d1d" },
        { "out/menu_cn/con_txtest.png", "93f901f178d6f9a89f30607ade1217317c2d94b9ba39a4cf9d45a6f5b814cfbb" },
        { "out/menu_cn/config_labels.png", "8c346e7db7b880168fd582ea5a80e1cecbf17a35e84290e09f1be022dd9904df" },
        { "out/menu_cn/end.png", "b2bf56e4098fba6af1be5fffabd5b9500ba416b1d3ae618a34a254d7608b9056" },
        { "out/menu_cn/ending1.png", "3047398abbb054d705f9efea9626fb09092077fc72fb8ca072616042530ca3d2" },
        { "out/menu_cn/ending2.png", "bcc4952d6c8b9229c8acc76e8f08d220b89107d5973cb8bc0c257ecb6bc17b33" },
        { "out/menu_cn/ex/ex00_bt01.png", "375675689cbd82b18454d66da6cbde264f60e626fc45ce084af06efd1061e417" },
        { "out/menu_cn/ex/ex00_bt02.png", "7f3989c005f5ed343c57bf2753b11d7af403b982ae45bd517d820a45afa58079" },
        { "out/menu_cn/ex/ex00_bt03.png", "c96ffc43bad6a1170a9d3a29826ee69137cab935c5dbb8cc1d965a740ea306a2" },
        { "out/menu_cn/ex/ex01_bt01.png", "1b848215511a1d0489ebed5e847fb7e16adf547ffbb34dd721bdc2e529652c56" },
        { "out/menu_cn/ex/ex01_bt01_r.png", "0ff483c9d99b0b765ed508eeac05cbb75ab6ba26293d0099027ad22ff25f5af4" },
        { "out/menu_cn/ex/ex01_bt02.png", "bde7c1a6d7ecc37bb93f554db5b2b8b1b9a673db77132e9708575a6f4367f324" },
        { "out/menu_cn/ex/ex01_bt02_r.png", "cf3a545f2f7cb37dd09d4253a8884886c90e45a527f627e0cad822f17d314938" },
        { "out/menu_cn/ex/ex01_bt03.png", "8c6d3dff1c97e55da0a6d73d0c34683c38629ed2b87722891fa6381ff0d1d27f" },
        { "out/menu_cn/ex/ex01_bt03_r.png", "a2c792baaea7a03286f3083fbb7fd873dd970f002ec97ed9c350d8e818377e4a" },
        { "out/menu_cn/ex/ex01_bt04.png", "f72f08d6efe727f28171838c2836b5ade3ea3e8c9b23064547f4f85103ef603d" },
        { "out/menu_cn/ex/ex01_bt04_r.png", "f57ee3a5c10a9efd9438b8b38a89d48b58d1745eb11dd875ed43998f64562fc0" },
        { "out/menu_cn/ex/ex02_bt01.png", "bb565aed3211c52ba54538813a4820969664bb81ed59cf1efbd6446d34ea81f3" },
        { "out/menu_cn/ex/ex02_bt01_r.png", "cf53363afd249316ec17ab2ba4c049b8bf9acd28fbcbb28b05c2a0a932fab2be" },
        { "out/menu_cn/ex/ex02_bt02.png", "f5006d0ed240c94e418f7f2101bb8aa5f3453df152a124277ba0ccdc29b85864" },
        { "out/menu_cn/ex/ex02_bt02_r.png", "1ffe13315af46528fce6d0f866b92753f6375003b40eef17a956f3d785339456" },
        { "out/menu_cn/ex/ex02_bt03.png", "3756b9999d73fe64673fe3a0658739625446c9c7dbe3a9f209ac21d3b7abdef2" },
        { "out/menu_cn/ex/ex02_bt03_r.png", "67b15e38f43c7b363c04ac2a19e1574140ef39f6f928f0a565707b025446ad86" },
        { "out/menu_cn/ex/return.png", "87741a11023701ad63bb49d2c64f23a848ad757653e5c2516d0cf45cbda75b4d" },
        { "out/menu_cn/ex/title.png", "0c7f3d18f4f0a959762517050c3af20ae199a85047b426981432f613116485f1" },
        { "out/menu_cn/log_onel.png", "820ff3e35b32e6374c9fba168226910f5a197cf13dd032a9820cd0dda398bbfa" },
        { "out/menu_cn/log_oner.png", "0d3cf83552a7151ef59b17a801923203c9356b0be5ddca6f070f95d30a0bda72" },
        { "out/menu_cn/log_tenl.png", "c84c95840e87b1600c23e388a3aacf4f8ec408d021f2282427bd5096d7899e5a" },
        { "out/menu_cn/log_tenr.png", "145a0e3a34ab0bbb9244be9a4d6591b9f2c7196921cbff0398f23ebacf70c701" },
        { "out/menu_cn/m_auto.png", "b82813f0a1346cc8306542ca72e3abbc298f8771dac1b9f347f994005ed02110" },
        { "out/menu_cn/m_auto_g.png", "25a443308dd348e0cbfde9112b2c53e75612c450b8edbfff5370ff884757bb21" },
        { "out/menu_cn/m_con.png", "d298da3b85c211e0ac1d2d6b33f5dbe1614e677740e9abcb0d237194f2a6c1cf" },
        { "out/menu_cn/m_keshi.png", "c70b677e537bd3936370499a3c4f1d8495b7546392256320df0ea9a2ae40bcfa" },
        { "out/menu_cn/m_keshi_g.png", "426878f5b181e753f73d8d18519902564f12f93f41c2c45c10c8d410301bde1a" },
        { "out/menu_cn/m_load.png", "4cbffe809320f74214a673793e5fbade13dce0ae23d54934696119070d402e17" },
        { "out/menu_cn/m_log.png", "02969e96e2ceb1a284afd08a2f7aa21c1b12b2b88600b0107ef52475738dcd0d" },
        { "out/menu_cn/m_save.png", "dd9b26981311854e247af6ff25dfbe1164e5ff6551a3258d2fd5a7d668e38c7e" },
        { "out/menu_cn/m_skip.png", "026fbabee5d2ea7dccec10a6d5f59abee20dbe9f10647ac277467023a8bb8bcb" },
        { "out/menu_cn/m_skip_g.png", "08aaf5f5c3394fbbca6c75ace7438eeebd69947fb28bc2db0d6172fa84d6aa57" },
        { "out/menu_cn/reset.png", "5ecc8e226f44eec6e8379159a9edd1048a77d656f3772816883e140916184bc9" },
        { "out/menu_cn/return.png", "87741a11023701ad63bb49d2c64f23a848ad757653e5c2516d0cf45cbda75b4d" },
        { "out/menu_cn/save_delete01.png", "52219af7e25f63aeb5b70fa768acc9207aa7be02197c8d0019d13aeacb683750" },
        { "out/menu_cn/save_delete02.png", "d168d8eb3897e27541e67b94e092ec1ff61e86a56521a648417cdbffc0b1cce6" },
        { "out/menu_cn/scene_sel_01.png", "9df63922eefb6f0337a7f97d7d17cadad33b80e11c89e7cd1fc44914ff32024e" },
        { "out/menu_cn/scene_sel_02.png", "90fa746b1189b1ef5046a216bff264a361912e07e5d50ff84e4b045db173d655" },
        { "out/menu_cn/scene_sel_03.png", "d0f6fe10aba0caf54420851127f4084c2bddc699c754d775602d3af689bfb993" },
        { "out/menu_cn/scene_sel_04.png", "7b564c7110b4a0285d4eb959e018c28a0108173f7746d079cae3618b31f74019" },
        { "out/menu_cn/scene_sel_05.png", "38936654d1f0a3bb7b034d71c9bd34dbd3d6f41625f70885ad7a7a8292efdddf" },
        { "out/menu_cn/scene_sel_06.png", "a294c0aa01c09cc60c90add5aca44553ec8b630f11daf8864662ed977041c94f" },
        { "out/menu_cn/scene_sel_ego01.png", "26f8513b05f010a12f8d1079fd42e4d767f55c9a68ad2644662b37e6a98f389a" },
        { "out/menu_cn/scene_sel_ego02.png", "35dd54f35890d3d4af2cee04d40ff6a0af8e22ca22f328fab79193dd6440da46" },
        { "out/menu_cn/scene_sel_ego03.png", "db29f0c99028c2305e7e725aa41108b88ee497d482faf7469462b6383fe6177b" },
        { "out/menu_cn/scene_sel_ego04.png", "28cf9692b7400527d849122c370b4bcf6b277a04fa917a9c1eb566edbf4cce9d" },
        { "out/menu_cn/scene_sel_ego05.png", "b971f2d777a48c6b231a443b8eb34be683d6628c30477fab211b8f716ae680f1" },
        { "out/menu_cn/scene_sel_end01.png", "a5c979fa94da332b73c2ab74aaccf1d6e051fa94673a5281594fd1482a64482c" },
        { "out/menu_cn/scene_sel_end02.png", "260782f44e00a5a36bfcc557c134ca4cf8e754dd02448c40adc3f98ddb119c57" },
        { "out/menu_cn/scene_sel_ends.png", "38e518ce35d4d67cbe9bec6809a3e27102a2abbb64e489ed9c768760eaf86e2c" },
        { "out/menu_cn/scene_sel_pro.png", "f2b626939854216862ee71a2dbe3e8c06bde703b0fe60d962897b0aef0ba6c0c" },
        { "out/menu_cn/sel_k.png", "5ed08bcc53a0378deb1e2721b4d044b47db28525a2d4deccf7f407c743497c56" },
        { "out/menu_cn/sel_s.png", "7072a4acb3674c05fe9f49625b66c24ab0bd74c670e4c37cf31b6656ed46b51d" },
        { "out/menu_cn/subtitle.png", "4f8444bcb9ddf9eaf60b4c04f96d44a91fd72b65194052c323fef4b88ddda783" },
        { "out/menu_cn/t_config.png", "20e846231c049d330758ebe68d61bcfea2dc64dc8d776f1c2f2f78028ca3fe17" },
        { "out/menu_cn/t_end.png", "2955be7089bda57e784c044a9f89a7968dd83ec75126658ef1a3161642da0fd4" },
        { "out/menu_cn/t_extra.png", "afe76664226fcd9d2dc8446c1872ed0cc8366e3f200003c27a5b106fd75b693a" },
        { "out/menu_cn/t_load.png", "edb0f900561ae611c68b67cf616e59a4154241d5ec8458424143e7ba886b57f2" },
        { "out/menu_cn/t_start.png", "ca803653f8a8e8d8ed6d1475e51b8acbaa7d9435e3e5d276ebe004d49ad7a4c0" },
        { "out/menu_cn/t_start1.png", "e3a67b6f82011cf2e71e1e6795f7775f4f5010e0446a792744c4b13dbb51f8e6" },
        { "out/menu_cn/t_start2.png", "874f20fc306b9770f4fb560aeef6919e3e523a4f84ab555b406a7b31cd91f844" },
        { "out/menu_cn/t_version.png", "0d182148da001f7ceccfa5052201d4e31581404c24f00e6cc3b57ad31e52dcdf" },
        { "out/menu_cn/version.png", "dc9720b0394e9d5c511e9f9fe2ea810b1f5ed968d4ef8dc9cf6fe1c79b618fa3" },
        { "out/OFL.txt", "106fba712d8cda78d6d0e9260def55ab96f110894b4b3e92de187ce0b0844bdc" },
    };

    // Compute a SHA-256 digest.
    private static string Hash(Stream file)
    {
        // Reads from the stream's current position to its end, so a caller that reuses the stream
        // must rewind it. The result is 64 lowercase hex digits with the dashes removed, the same
        // form as the table values; a byte 0xAB becomes "ab".
        using (SHA256 sha = SHA256.Create())
            return BitConverter.ToString(sha.ComputeHash(file)).Replace("-", "").ToLowerInvariant();
    }

    /// <summary>
    /// Throws FileNotFoundException when the file is missing and InvalidDataException when the
    /// digest differs. A key absent from Hashes throws KeyNotFoundException. Messages show only the
    /// file name. For "patch" and "out/" keys they ask for a fresh copy of the patch; for every
    /// other key they ask for the unmodified original game.
    /// </summary>
    private static void Check(string path, string key)
    {
        if (!File.Exists(path))
            throw new FileNotFoundException("找不到 " + Path.GetFileName(path) + "。请完整解压补丁和日文原版。");
        using (FileStream stream = File.OpenRead(path))
            if (Hash(stream) != Hashes[key])
                throw new InvalidDataException("文件校验未通过  " + Path.GetFileName(path) + "\n" +
                    (key == "patch" || key.StartsWith("out/") ? "请重新获取完整的补丁。" : "请选择未修改的日文原版 1.1 游戏程序。"));
    }

    /// <summary>
    /// Copies exactly n bytes in reads of at most buf.Length. If a read returns 0 before n reaches
    /// zero, the data is truncated and it throws. When n is zero or less, nothing is copied. For n
    /// = 150000 with a 65536-byte buffer, full reads take 65536, 65536, then 18928.
    /// </summary>
    private static void Transfer(Stream src, Stream dst, int n, byte[] buf)
    {
        while (n > 0)
        {
            int r = src.Read(buf, 0, Math.Min(n, buf.Length));
            if (r == 0)
                throw new EndOfStreamException("差分数据不完整。");
            dst.Write(buf, 0, r);
            n -= r;
        }
    }

    /// <summary>
    /// Rebuilds dir/key by replaying the entry key + ".diff" against root/key. The entry is a run
    /// of records, each opening with a little-endian Int32 count. A positive count is followed by
    /// an Int32 offset and copies count bytes from the source file at that offset. A negative count
    /// is followed by -count literal bytes taken from the diff itself.
    /// </summary>
    private static void Apply(ZipArchive z, string root, string dir, string key)
    {
        ZipArchiveEntry entry = z.GetEntry(key + ".diff");
        // One 64 KiB buffer serves every Transfer call in this method.
        byte[] buf = new byte[65536];
        string dst = Path.Combine(dir, key);
        // FileMode.CreateNew throws if the output already exists, so a file is never overwritten.
        using (FileStream src = File.OpenRead(Path.Combine(root, key)))
        using (BinaryReader diff = new BinaryReader(entry.Open()))
        using (FileStream output = new FileStream(dst, FileMode.CreateNew, FileAccess.Write))
        {
            // entry.Length is the uncompressed size; it is counted down so the loop stops exactly
            // at the end of the diff data.
            long remaining = entry.Length;
            while (remaining > 0)
            {
                int count = diff.ReadInt32();
                remaining -= 4;
                // A zero count would loop without progress, and int.MinValue cannot be negated to
                // a positive Int32.
                if (count == 0 || count == int.MinValue)
                    throw new InvalidDataException();
                if (count > 0)
                {
                    int offset = diff.ReadInt32();
                    remaining -= 4;
                    // Keeps every copy record inside the source file.
                    if (offset < 0 || offset + count > src.Length)
                        throw new InvalidDataException();
                    // Seeks for each record, so copy records may refer to the source in any order.
                    src.Position = offset;
                    Transfer(src, output, count, buf);
                }
                else
                {
                    // Here count is negative, so adding it subtracts the literal length. Example:
                    // count = -3 uses 4 header bytes plus 3 data bytes, taking 7 off remaining.
                    remaining += count;
                    Transfer(diff.BaseStream, output, -count, buf);
                }
            }
            // A record that runs past the end of the entry leaves remaining negative and is
            // rejected here.
            if (remaining != 0)
                throw new InvalidDataException();
        }
        // Runs after the using block has closed the output, so every byte is flushed to disk
        // before the whole file is checked against its "out/" digest.
        Check(dst, "out/" + key);
    }

    // Install the patched copy.
    private static void Install(string exe)
    {
        // Checked before anything else, so an earlier translated copy and the saves inside it are
        // never touched.
        if (Directory.Exists(Target) || File.Exists(Target))
            throw new IOException("NightBird_CN 已存在，为保护进度，安装已停止。\n如需重装，请先将旧版目录改名或移走，保留其中的存档。");

        // The game's data files are looked up in the folder that holds the chosen executable.
        string game = Path.GetDirectoryName(Path.GetFullPath(exe));
        string zip = Path.Combine(Root, "NightBird.dat");
        // Every input is verified before the temporary folder exists, so a bad input leaves
        // nothing behind.
        Check(exe, "game");
        Check(zip, "patch");
        // Selects only the original game files: "dll/" keys plus the two script files. "game",
        // "patch" and the "out/" keys are skipped.
        foreach (string key in Hashes.Keys)
            if (key.StartsWith("dll/") || key == "nscript.dat" || key == "00.ns2")
                Check(Path.Combine(game, key), key);

        // Twelve hex digits from a new GUID give a unique name. Placing it under Root, on the same
        // volume as Target, lets Directory.Move act as a rename.
        string temp = Path.Combine(Root, "NB-" + Guid.NewGuid().ToString("N").Substring(0, 12) + ".tmp");
        Directory.CreateDirectory(temp);
        try
        {
            // The copy starts with an empty savedata folder instead of the original saves.
            Directory.CreateDirectory(Path.Combine(temp, "savedata"));
            Directory.CreateDirectory(Path.Combine(temp, "dll"));
            string newExe = Path.Combine(temp, "NightBird_CN.exe");
            // The copied executable is checked again, so a partial or failed copy is caught.
            File.Copy(exe, newExe);
            Check(newExe, "game");

            // This file is optional. It is copied only when present and has no digest entry.
            string readme = Path.Combine(game, "read me.txt");
            if (File.Exists(readme))
                File.Copy(readme, Path.Combine(temp, "read me.txt"));

            using (FileStream zipSource = File.OpenRead(zip))
            {
                // The archive is checked again on the handle that is then read. Hash leaves the
                // stream at its end, so it is rewound before the archive is opened.
                if (Hash(zipSource) != Hashes["patch"])
                    throw new InvalidDataException("补丁数据校验失败。");
                zipSource.Position = 0;
                using (ZipArchive archive = new ZipArchive(zipSource, ZipArchiveMode.Read))
                {
                    // The two script files are the only diff outputs. Apply checks each one
                    // against its "out/" digest.
                    Apply(archive, game, temp, "00.ns2");
                    Apply(archive, game, temp, "nscript.dat");
                    // Walks the table again. "dll/" files are copied unchanged from the game.
                    // Other "out/" keys are extracted under their name without the prefix:
                    // "out/menu_cn/ex/title.png" becomes entry "menu_cn/ex/title.png", written to
                    // temp/menu_cn/ex/title.png.
                    foreach (string key in Hashes.Keys)
                    {
                        if (key.StartsWith("dll/"))
                        {
                            string output = Path.Combine(temp, key);
                            File.Copy(Path.Combine(game, key), output);
                            Check(output, key);
                        }
                        else if (key.StartsWith("out/") && key != "out/00.ns2" && key != "out/nscript.dat")
                        {
                            string relativePath = key.Substring(4), output = Path.Combine(temp, relativePath);
                            // Creates nested folders such as menu_cn/ex as needed; an existing
                            // folder such as dll is left as it is.
                            Directory.CreateDirectory(Path.GetDirectoryName(output));
                            using (Stream source = archive.GetEntry(relativePath).Open())
                            using (FileStream destination = new FileStream(output, FileMode.CreateNew, FileAccess.Write))
                                source.CopyTo(destination);
                            Check(output, key);
                        }
                    }
                }
            }
            // Reached only after every file has passed its check. If Target appeared since the
            // first test, Move throws and the catch removes the temporary folder.
            Directory.Move(temp, Target);
        }
        catch
        {
            // Cleanup errors are swallowed so that the original exception is rethrown.
            try { Directory.Delete(temp, true); } catch { }
            throw;
        }
    }

    /// <summary>
    /// OpenFileDialog needs a single-threaded apartment.
    /// </summary>
    [STAThread]
    private static int Main(string[] args)
    {
        // Silent mode requires exactly two arguments with "--install" first; any other argument
        // list falls through to the dialog.
        bool quiet = args.Length == 2 && args[0] == "--install";
        try
        {
            if (quiet)
            {
                // No window is shown in silent mode. Success returns 0, and any exception returns
                // 2 with no message.
                Install(args[1]);
                return 0;
            }

            Application.EnableVisualStyles();
            using (OpenFileDialog dialog = new OpenFileDialog()) {
                dialog.Title = "请选择《我が為に鳴け、夜の鳥》日文原版 1.1 的游戏 EXE";
                dialog.Filter = "游戏程序 (*.exe)|*.exe";
                dialog.RestoreDirectory = true;
                // Cancelling the file dialog returns 1 before anything is checked or written.
                if (dialog.ShowDialog() != DialogResult.OK)
                    return 1;

            string message =
                "原作 1.1  ·  非官方汉化  ·  15 岁以上\n\n" +
                "请先阅读 README.txt 中的使用说明和免责声明。\n补丁会在下方新建中文版，日文原版和存档保持原样。\n\n" +
                Target + "\n\n确认已取得所需许可并继续安装吗？";
                // Cancelling the confirmation also returns 1 with nothing written.
                if (MessageBox.Show(message, Title, MessageBoxButtons.OKCancel, MessageBoxIcon.Asterisk) != DialogResult.OK)
                    return 1;
                // Install runs on the UI thread, so the wait cursor is the only sign of progress.
                Cursor.Current = Cursors.WaitCursor;
                Install(dialog.FileName);
            }
            // Silent mode returns earlier, so this success message appears only after an
            // interactive install.
            Cursor.Current = Cursors.Default;
            MessageBox.Show("安装完成，所有补丁文件已通过校验。\n\n请打开补丁旁的 NightBird_CN 文件夹，运行 NightBird_CN.exe 开始游戏。\n\n" + Target,
                Title);
            return 0;
        }
        catch (Exception error)
        {
            // Every failure returns 2. In interactive mode the exception's message is shown with
            // general hints about version, free space and path.
            Cursor.Current = Cursors.Default;
            if (!quiet)
                MessageBox.Show("安装未完成。\n\n" + error.Message + "\n\n请检查版本和可用空间，或将补丁解压到可写的短路径后重试。",
                    Title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return 2;
        }
    }
}
