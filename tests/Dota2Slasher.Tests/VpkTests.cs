/*
 * Builds small index files in a temporary folder and checks them in several ways. It loads the
 * tree, rejects bad headers and terminators, and repacks byte for byte. It extracts from inlined
 * data, from a numbered archive and from the index tail, and refuses a path that leaves the output
 * folder. It also runs the add and remove commands through Program.Main. xUnit makes a new
 * instance per test, so each test has its own folder, deleted in Dispose.
 */
using System;
using System.IO;
using System.IO.Hashing;
using System.Linq;
using System.Text;
using Dota2Slasher.VPK.DirFile;
using Xunit;

// File.Instance() is process-wide, so indexes are loaded one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Dota2Slasher.Tests {
    public class VpkTests : IDisposable {
        /// <summary>
        /// The defaults describe a fully inlined entry: it lives in the index, has no archived
        /// bytes and ends with terminator 0xFFFF.
        /// </summary>
        record Entry(string type, string dir, string name, byte[] inlined, ushort archive = 0x7FFF, uint offset = 0, uint size = 0, ushort terminator = 0xFFFF);

        readonly string folder = Directory.CreateTempSubdirectory().FullName;

        public void Dispose() {
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// ASCII gives one byte per character, so inlined lengths equal string lengths.
        /// </summary>
        static byte[] Bytes(string text) {
            return Encoding.ASCII.GetBytes(text);
        }

        /// <summary>
        /// Writes a version 1 index at folder/name, entries grouped by type and directory in the
        /// order given, with tail after the tree.
        /// </summary>
        string Index(string name, Entry[] entries, byte[] tail = null, uint magic = 0x55AA1234, uint version = 1) {
            // GroupBy keeps the order of first appearance. The entries in Two therefore come out
            // type "txt" first, which OpenReadsTheTree expects.
            MemoryStream tree = new MemoryStream();
            BinaryWriter w = new BinaryWriter(tree);
            // Each string is written as its bytes plus a zero byte, the form IO.ReadString
            // consumes.
            Action<string> text = s => { w.Write(Bytes(s)); w.Write((byte) 0); };

            foreach (var type in entries.GroupBy(e => e.type)) {
                text(type.Key);
                foreach (var dir in type.GroupBy(e => e.dir)) {
                    text(dir.Key);
                    foreach (Entry e in dir) {
                        text(e.name);
                        // Every entry gets this same CRC value, which OpenReadsTheTree reads back
                        // unchanged.
                        w.Write(0xCAFEF00Du);
                        w.Write((ushort) e.inlined.Length);
                        w.Write(e.archive);
                        w.Write(e.offset);
                        w.Write(e.size);
                        w.Write(e.terminator);
                        w.Write(e.inlined);
                    }
                    // A zero byte ends the entries of one directory.
                    w.Write((byte) 0);
                }
                // A zero byte ends the directories of one type.
                w.Write((byte) 0);
            }
            // A final zero byte ends the list of types.
            w.Write((byte) 0);

            MemoryStream file = new MemoryStream();
            BinaryWriter h = new BinaryWriter(file);
            // The header is three uints, 12 bytes. Entity.Extract skips 12 plus the tree length
            // for entries in archive 0x7FFF.
            h.Write(magic);
            h.Write(version);
            h.Write((uint) tree.Length);
            h.Write(tree.ToArray());
            // The tail follows the tree, where offsets of 0x7FFF entries point.
            h.Write(tail ?? new byte[0]);

            string path = Path.Combine(folder, name);
            System.IO.File.WriteAllBytes(path, file.ToArray());
            return path;
        }

        /// <summary>
        /// The second entry points to 9 bytes at offset 40 of archive 3. No test extracts from Two,
        /// so no such archive is written.
        /// </summary>
        static readonly Entry[] Two = {
            new Entry("txt", "docs", "readme", Bytes("hello")),
            new Entry("vmt", "materials/x", "wall", new byte[0], 3, 40, 9),
        };

        [Fact]
        public void OpenReadsTheTree() {
            VPK.DirFile.File index = new VPK.DirFile.File(Index("pak01_dir.vpk", Two));

            Assert.Equal(2u, index.filesCount);
            // The type keys must appear in the order they were written.
            Assert.Equal(new[] { "txt", "vmt" }, index.Types.Keys);
            Entity readme = index.Types["txt"].Dirs["docs"].Files["readme"];
            Assert.Equal(Bytes("hello"), readme.inlinedData);
            Assert.Equal((0xCAFEF00Du, (ushort) 5, (ushort) 0x7FFF), (readme.crc32, readme.inlinedSize, readme.archiveIndex));
            Entity wall = index.Types["vmt"].Dirs["materials/x"].Files["wall"];
            Assert.Equal(("wall", (ushort) 3, 40u, 9u, (ushort) 0xFFFF), (wall.name, wall.archiveIndex, wall.offset, wall.size, wall.terminator));
            Assert.Empty(wall.inlinedData);
        }

        [Fact]
        public void OpenRefusesBadSignatureVersionAndTerminator() {
            Assert.Contains("неверную подпись", Assert.Throws<Exception>(() => new VPK.DirFile.File(Index("a.vpk", Two, magic: 0x12345678))).Message);
            Assert.Contains("неподдерживаемая версия VPK: 2", Assert.Throws<Exception>(() => new VPK.DirFile.File(Index("b.vpk", Two, version: 2))).Message);
            Entry[] broken = { new Entry("txt", "docs", "bad", new byte[0], terminator: 0x1234) };
            // Besides the signature and version errors, the message for a bad terminator must
            // quote the entry name.
            Assert.Contains("\"bad\"", Assert.Throws<Exception>(() => new VPK.DirFile.File(Index("c.vpk", broken))).Message);
        }

        [Fact]
        public void RepackWritesTheSameBytesAndKeepsBak() {
            string input = Index("pak01_dir.vpk", Two, Bytes("tail"));
            string output = Path.Combine(folder, "out.vpk");
            // An existing output file with "old" shows Repack moves it to .bak instead of losing
            // it.
            System.IO.File.WriteAllText(output, "old");

            new VPK.DirFile.File(input).Repack(output);

            // Equal bytes prove the tail after the tree is carried over as well.
            Assert.Equal(System.IO.File.ReadAllBytes(input), System.IO.File.ReadAllBytes(output));
            Assert.Equal("old", System.IO.File.ReadAllText(output + ".bak"));
        }

        [Fact]
        public void ExtractWritesEveryEntryAndStaysInsideTheFolder() {
            // The name comes from pak01_dir.vpk with "_dir" replaced by "_000". Offset 2 and size
            // 8 pick "archived" out of "..archived..".
            System.IO.File.WriteAllBytes(Path.Combine(folder, "pak01_000.vpk"), Bytes("..archived.."));
            // "both" joins inlined "pre" with 4 bytes at offset 1 of the tail "xtailx", that is
            // "tail", giving "pretail".
            Entry[] entries = {
                new Entry("txt", "a", "inlined", Bytes("in")),
                new Entry("txt", "a/b", "archived", new byte[0], 0, 2, 8),
                new Entry("bin", "c", "both", Bytes("pre"), 0x7FFF, 1, 4),
            };
            string output = Path.Combine(folder, "out");

            new VPK.DirFile.File(Index("pak01_dir.vpk", entries, Bytes("xtailx"))).Extract(output);

            // Each entry lands at folder/dir/name.type.
            Assert.Equal("in", System.IO.File.ReadAllText(Path.Combine(output, "a", "inlined.txt")));
            Assert.Equal("archived", System.IO.File.ReadAllText(Path.Combine(output, "a", "b", "archived.txt")));
            Assert.Equal("pretail", System.IO.File.ReadAllText(Path.Combine(output, "c", "both.bin")));

            // A directory with ".." would resolve outside the output folder. Extract must throw
            // and create nothing there.
            Entry[] escaping = { new Entry("txt", "../outside", "evil", Bytes("x")) };
            VPK.DirFile.File bad = new VPK.DirFile.File(Index("evil_dir.vpk", escaping));
            Assert.Contains("за пределы", Assert.Throws<Exception>(() => bad.Extract(output)).Message);
            Assert.False(Directory.Exists(Path.Combine(folder, "outside")));
        }

        [Fact]
        public void AddPutsNewAndReplacedEntriesIntoTheIndex() {
            string input = Index("pak01_dir.vpk", Two);
            string source = Path.Combine(folder, "source");
            System.IO.File.WriteAllText(source, "fresh");
            string output = Path.Combine(folder, "out.vpk");

            // The three runs add a new type and directory, replace the existing readme, and add a
            // file with no directory. The second and third runs read and overwrite the same output
            // file.
            Assert.Equal(0, Program.Main(new[] { "add", input, "scripts/new.cfg", source, output }));
            Assert.Equal(0, Program.Main(new[] { "add", output, "docs/readme.txt", source, output }));
            Assert.Equal(0, Program.Main(new[] { "add", output, "top.cfg", source, output }));

            VPK.DirFile.File index = new VPK.DirFile.File(output);
            // Two originals plus new and top make 4, so replacing readme does not raise the count.
            Assert.Equal(4u, index.filesCount);
            // A path without a directory is stored under the directory " ", a single space.
            foreach (Entity entry in new[] { index.Types["cfg"].Dirs["scripts"].Files["new"], index.Types["txt"].Dirs["docs"].Files["readme"], index.Types["cfg"].Dirs[" "].Files["top"] }) {
                Assert.Equal(Bytes("fresh"), entry.inlinedData);
                Assert.Equal(Crc32.HashToUInt32(Bytes("fresh")), entry.crc32);
            }
            // The .bak exists because later runs wrote over an existing output.
            Assert.True(System.IO.File.Exists(output + ".bak"));
        }

        [Fact]
        public void AddRefusesWhatItCannotStore() {
            string input = Index("pak01_dir.vpk", Two);
            string source = Path.Combine(folder, "big");
            // 70000 bytes exceeds 65535, so add refuses before any index is written.
            System.IO.File.WriteAllBytes(source, new byte[70000]);
            string output = Path.Combine(folder, "out.vpk");

            Assert.Equal(1, Program.Main(new[] { "add", input, "big.dat", source, output }));
            // Two arguments match no command, so usage is printed and 1 returned.
            Assert.Equal(1, Program.Main(new[] { "add", input }));
            Assert.False(System.IO.File.Exists(output));
        }

        [Fact]
        public void RemoveDropsTheEntryOnly() {
            string input = Index("pak01_dir.vpk", Two);
            string output = Path.Combine(folder, "out.vpk");

            // A path absent from the index gives 1 and leaves no output.
            Assert.Equal(1, Program.Main(new[] { "remove", input, "docs/missing.txt", output }));
            Assert.False(System.IO.File.Exists(output));

            Assert.Equal(0, Program.Main(new[] { "remove", input, "docs/readme.txt", output }));
            VPK.DirFile.File index = new VPK.DirFile.File(output);
            // The directory stays with an empty file map, and the other type keeps its entry.
            Assert.Empty(index.Types["txt"].Dirs["docs"].Files);
            Assert.Single(index.Types["vmt"].Dirs["materials/x"].Files);
        }
    }
}
