using System;
using System.IO;
using System.Text;

namespace Dota2Slasher.VPK.DirFile {
    /// <summary>
    /// One entry of the index; fields appear in the order the record is stored after its name.
    /// </summary>
    class Entity {
        public string name;
        public uint crc32;
        public ushort inlinedSize;
        public ushort archiveIndex;
        public uint offset;
        public uint size;
        public ushort terminator;
        public byte[] inlinedData;

        public Entity() {

        }

        /// <summary>
        /// Bytes the entry takes in the index: its name with the zero byte, the 18-byte record and
        /// the inlined data.
        /// </summary>
        public uint Size() {
            return (uint) (Encoding.UTF8.GetByteCount(name) + 1 + 18 + inlinedSize);
        }

        /// <summary>
        /// Writes the inlined data, then size bytes read at offset from the archive that holds
        /// them: 0x7FFF is the index file itself, after its header and tree.
        /// </summary>
        public void Extract(string path, string folder) {
            File index = File.Instance();
            byte[] data = new byte[size];

            if (size > 0) {
                string archive = index.filename;
                long start = offset;

                if (archiveIndex == 0x7FFF) {
                    start += 12 + index.Header.indexSize;
                } else {
                    archive = Path.Combine(folder, Path.GetFileName(index.filename).Replace("_dir", "_" + archiveIndex.ToString("000")));
                }

                using (FileStream input = System.IO.File.OpenRead(archive)) {
                    input.Seek(start, SeekOrigin.Begin);
                    input.ReadExactly(data);
                }
            }

            using (FileStream output = System.IO.File.Create(path)) {
                output.Write(inlinedData);
                output.Write(data);
            }
        }
    }
}
