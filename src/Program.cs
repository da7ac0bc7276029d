/*
 * Runs one command chosen by the first argument and the exact argument count. extract unpacks an
 * index into a folder. add and remove load an index, change one entry and write the repacked
 * result to a separate output path. Any other input prints usage. Both usage and any exception
 * give exit code 1.
 */
using System;
using System.IO;
using System.IO.Hashing;
using Dota2Slasher.VPK.DirFile;

namespace Dota2Slasher {
    class Program {
        /// <summary>
        /// Runs one command on an index and returns the exit code; any failure prints its message
        /// alone and gives 1.
        /// </summary>
        public static int Main(string[] args) {
            try {
                if (args.Length == 3 && args[0] == "extract") {
                    new VPK.DirFile.File(args[1]).Extract(args[2]);
                    return 0;
                }

                if (args.Length == 5 && args[0] == "add") {
                    VPK.DirFile.File index = new VPK.DirFile.File(args[1]);
                    byte[] data = System.IO.File.ReadAllBytes(args[3]);

                    // The inlined size is stored in two bytes, so a larger file would be cut.
                    if (data.Length > ushort.MaxValue) {
                        throw new Exception(String.Format("Файл \"{0}\" больше {1} байт и не помещается в индекс", args[3], ushort.MaxValue));
                    }

                    Entity entity = new Entity();
                    // "scripts/new.cfg" gives the name "new". The tests show AddFile filing it
                    // under type "cfg" and directory "scripts".
                    entity.name = Path.GetFileNameWithoutExtension(args[2]);
                    entity.crc32 = Crc32.HashToUInt32(data);
                    // The check above keeps the length within two bytes, so this cast loses
                    // nothing.
                    entity.inlinedSize = (ushort) data.Length;
                    entity.inlinedData = data;
                    // Setting 0x7FFF with size 0 means Entity.Extract opens no archive and writes
                    // only the inlined bytes.
                    entity.archiveIndex = 0x7FFF;
                    entity.size = 0;
                    // The loader rejects an entry whose terminator is another value, as the 0x1234
                    // test case shows.
                    entity.terminator = 0xFFFF;

                    index.AddFile(args[2], entity);
                    // The output may be the input path itself, as in the tests that chain add runs
                    // on one file.
                    index.Repack(args[4]);
                    return 0;
                }

                if (args.Length == 4 && args[0] == "remove") {
                    VPK.DirFile.File index = new VPK.DirFile.File(args[1]);

                    // Throwing here happens before Repack runs, so a missing path leaves no output
                    // file.
                    if (!index.Remove(args[2])) {
                        throw new Exception(String.Format("Файла \"{0}\" нет в архиве", args[2]));
                    }

                    index.Repack(args[3]);
                    return 0;
                }

                Console.Error.WriteLine("Использование:");
                Console.Error.WriteLine("  extract <индекс.vpk> <папка>");
                Console.Error.WriteLine("  add <индекс.vpk> <путь/в/архиве.ext> <исходный файл> <выход.vpk>");
                Console.Error.WriteLine("  remove <индекс.vpk> <путь/в/архиве.ext> <выход.vpk>");
                return 1;
            } catch (Exception e) {
                // Only the message is printed, with no stack trace.
                Console.Error.WriteLine(e.Message);
                return 1;
            }
        }
    }
}
