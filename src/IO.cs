using System;
using System.IO;
using System.Text;
using System.Collections.Generic;

namespace Dota2Slasher {
    /// <summary>
    /// Little-endian reads and writes over one file; the write calls return the same IO so they
    /// chain.
    /// </summary>
    class IO : IDisposable {
        protected BinaryReader reader;
        protected BinaryWriter writer;

        public static IO OpenForRead(string filename) {
            IO io = new IO();
            io.reader = new BinaryReader(System.IO.File.OpenRead(filename));
            return io;
        }

        public static IO OpenForWrite(string filename) {
            IO io = new IO();
            io.writer = new BinaryWriter(System.IO.File.Create(filename));
            return io;
        }

        public uint ReadInt() {
            return reader.ReadUInt32();
        }

        public ushort ReadShort() {
            return reader.ReadUInt16();
        }

        public byte[] Read(int count) {
            return reader.ReadBytes(count);
        }

        /// <summary>
        /// Reads the bytes up to a zero byte, which is consumed and not returned.
        /// </summary>
        public string ReadString() {
            List<byte> bytes = new List<byte>();
            byte b;

            while ((b = reader.ReadByte()) != 0) {
                bytes.Add(b);
            }

            return Encoding.UTF8.GetString(bytes.ToArray());
        }

        public IO Write(uint value) {
            writer.Write(value);
            return this;
        }

        public IO Write(byte[] data) {
            writer.Write(data);
            return this;
        }

        public void Close() {
            if (reader != null) {
                reader.Close();
            }

            if (writer != null) {
                writer.Close();
            }
        }

        /// <summary>
        /// Closes the file when a using block is left, also by an exception.
        /// </summary>
        public void Dispose() {
            Close();
        }
    }
}
