/*
 * Collects bytes in memory through a BinaryWriter over a MemoryStream. Each Push overload appends
 * one value, little-endian for numbers, and returns the same container so calls chain. Length and
 * AsByteArray then read everything pushed so far.
 */
using System;
using System.IO;
using System.Text;

namespace Dota2Slasher {
    /// <summary>
    /// Growing byte buffer; each Push appends little-endian and returns the container.
    /// </summary>
    class DynamicContainer {
        protected MemoryStream data = new MemoryStream();
        /// <summary>
        /// Set in the constructor over data, so every Push lands in the same stream.
        /// </summary>
        protected BinaryWriter writer;

        public DynamicContainer() {
            writer = new BinaryWriter(data);
        }

        /// <summary>
        /// The string's bytes followed by a zero byte.
        /// </summary>
        public DynamicContainer Push(string value) {
            // For example, "ab" appends 61 62 00, three bytes.
            return Push(Encoding.UTF8.GetBytes(value)).Push((byte) 0);
        }

        public DynamicContainer Push(uint value) {
            writer.Write(value);
            return this;
        }

        public DynamicContainer Push(ushort value) {
            writer.Write(value);
            return this;
        }

        public DynamicContainer Push(byte value) {
            writer.Write(value);
            return this;
        }

        public DynamicContainer Push(byte[] value) {
            writer.Write(value);
            return this;
        }

        public int Length() {
            return (int) data.Length;
        }

        public byte[] AsByteArray() {
            // ToArray copies the whole stream, whatever the writer's position.
            return data.ToArray();
        }
    }
}
