/*
 * Parses a VPK directory file into a tree of extensions, directory paths and file entries, then
 * lets callers add or remove entries, write the tree back, or extract entries to disk. The
 * constructor reads a 12-byte header and then nested lists, each ended by an empty string, and
 * records itself as the static instance. AddFile and Remove update Header.indexSize and filesCount
 * as they change the tree. Repack serializes the tree in the order the constructor reads it and
 * then appends, unchanged, the bytes that followed the old tree.
 */
using System;
using System.IO;
using System.Collections.Generic;

namespace Dota2Slasher.VPK.DirFile {
    class File {
        public string filename;
        public Header Header;
        public uint filesCount = 0;
        public Dictionary<string, Type> Types = new Dictionary<string, Type>();

        /// <summary>
        /// Set at the very start of the constructor, so it refers to the last File whose
        /// construction began, even if that constructor then threw; Instance() returns null before
        /// any File is constructed.
        /// </summary>
        protected static File instance;

        public static File Instance() {
            return instance;
        }

        public File(string filename) {
            instance = this;

            this.filename = filename;

            using IO iof = IO.OpenForRead(this.filename);

            Header = new Header();
            // The header is read in order: magic, version, then the tree size in bytes that
            // follows the 12-byte header.
            Header.magic = iof.ReadInt();
            Header.version = iof.ReadInt();
            Header.indexSize = iof.ReadInt();

            if (Header.magic != 0x55AA1234) {
                throw new Exception(String.Format("Переданный файл имеет неверную подпись: {0}", Header.magic));
            }

            if (Header.version != 1) {
                throw new Exception(String.Format("Обнаружена неподдерживаемая версия VPK: {0}", Header.version));
            }

            // Three nested loops read extension names, directory paths within each extension, and
            // file names within each directory; an empty string ends the current level, so the
            // Type or Dir allocated for it is discarded.
            while (true) {
                Type type = new Type();

                string type_name = iof.ReadString();

                if (type_name == "") {
                    break;
                }

                while (true) {
                    Dir dir = new Dir();

                    string dir_path = iof.ReadString();

                    dir.path = dir_path;

                    if (dir_path == "") {
                        break;
                    }

                    while (true) {
                        Entity file = new Entity();

                        string file_name = iof.ReadString();
                        
                        if (file_name == "") {
                            break;
                        }
                        // Counts entries across all extensions; Extract uses it as the progress
                        // total.
                        this.filesCount++;
                         
                        file.name = file_name;
                        // 18 bytes of fixed fields follow each name: 4 crc32, 2 inlinedSize, 2
                        // archiveIndex, 4 offset, 4 size, 2 terminator.
                        file.crc32 = iof.ReadInt();
                        file.inlinedSize = iof.ReadShort();
                        file.archiveIndex = iof.ReadShort();
                        file.offset = iof.ReadInt();
                        file.size = iof.ReadInt();
                        file.terminator = iof.ReadShort();

                        if (file.terminator != 0xFFFF) {
                            throw new Exception(String.Format("Параметр \"terminator\" файла \"{0}\" равен \"{1}\"", file_name, file.terminator));
                        }

                        // Inlined bytes sit directly after the entry's fixed fields, so they must
                        // be consumed here before the next name is read.
                        if (file.inlinedSize > 0) {
                            file.inlinedData = iof.Read(file.inlinedSize);
                        } else { 
                            file.inlinedData = new byte[] { };
                        }

                        // Dictionary.Add throws on a duplicate key, so a repeated file name,
                        // directory path or extension at the same level aborts parsing.
                        dir.Files.Add(file_name, file);
                    }

                    type.Dirs.Add(dir_path, dir);
                }

                type.name = type_name;
                Types.Add(type_name, type);
            }

            iof.Close();
        }

        public void Repack(string output) {
            Logger.Info("Записываю данные в новый файл...");
            try {
                // An existing .bak is overwritten; any failure, such as the output not existing
                // yet, is ignored.
                System.IO.File.Copy(output, output + ".bak", true);
            } catch (Exception) {
            }

            // Data stored after the tree (archive 0x7FFF) is read before the output, which may be
            // this same file, is overwritten; entry offsets count from the tree's end, so it is
            // written back unchanged after the new tree.
            byte[] tail = System.IO.File.ReadAllBytes(this.filename);
            // The tree size is read from the file on disk rather than from Header.indexSize, which
            // AddFile and Remove may already have changed; e.g. a stored size of 1000 makes the
            // tail start at byte 1012.
            tail = tail[(int) (12 + BitConverter.ToUInt32(tail, 8))..];

            IO o = IO.OpenForWrite(output);

            DynamicContainer buffer = new DynamicContainer();

            o.Write(this.Header.magic);
            o.Write(this.Header.version);

            // Entries are written in dictionary enumeration order, in the same field order and
            // widths the constructor reads.
            foreach (Type type in Types.Values) {
                buffer.Push(type.name);

                foreach (Dir dir in type.Dirs.Values) {
                    buffer.Push(dir.path);

                    foreach (Entity file in dir.Files.Values) {
                        buffer
                            .Push(file.name)
                            .Push(file.crc32)
                            .Push(file.inlinedSize)
                            .Push(file.archiveIndex)
                            .Push(file.offset)
                            .Push(file.size)
                            .Push(file.terminator);

                        // Inlined bytes are written only when inlinedSize is positive, mirroring
                        // the read.
                        if (file.inlinedSize > 0) {
                            buffer
                                .Push(file.inlinedData);
                        }
                    }

                    // A lone zero byte serves as the empty string ending this directory's file
                    // list; the next two end the directory list and the extension list.
                    buffer.Push((byte) 0);
                }
                
                buffer.Push((byte) 0);
            }

            buffer.Push((byte) 0);

            // The length of the rebuilt buffer becomes the stored tree size, independent of
            // Header.indexSize.
            o
                .Write((uint) buffer.Length())
                .Write(buffer.AsByteArray())
                .Write(tail)
                .Close();
        }

        public void AddFile(string filepath, Entity file) {
            string file_name = Path.GetFileNameWithoutExtension(filepath);
            string file_path = Path.GetDirectoryName(filepath).Replace("\\", "/");
            // The archive's root directory is stored as " ": an empty path would end the list.
            if (file_path == "") {
                file_path = " ";
            }
            // The path must have an extension: Substring(1) on an empty extension throws.
            string file_extension = Path.GetExtension(filepath).Substring(1);

            Logger.Info(String.Format("Добавление файла \"{0}/{1}.{2}\" в архив", file_path, file_name, file_extension));

            // An inlined entry takes as its offset the tree size before this call's additions.
            if (file.inlinedSize > 0) {
                file.offset = Header.indexSize;
            }

            if (!Types.ContainsKey(file_extension)) {
                Type type = new Type();
                type.name = file_extension;
                Types.Add(file_extension, type);

                // Each new name costs its length plus one terminator byte; e.g. "txt" adds 4 and
                // the root " " adds 2.
                Header.indexSize += (uint) (file_extension.Length + 1);
            }

            if (!Types[file_extension].Dirs.ContainsKey(file_path)) {
                Dir dir = new Dir();
                dir.path = file_path;
                Types[file_extension].Dirs.Add(file_path, dir);

                Header.indexSize += (uint) (file_path.Length + 1);
            }

            // Replacing an entry first subtracts the old entry's Size so it is counted once;
            // filesCount grows only for new names.
            if (Types[file_extension].Dirs[file_path].Files.ContainsKey(file_name)) {
                Header.indexSize -= Types[file_extension].Dirs[file_path].Files[file_name].Size();
            } else {
                this.filesCount++;
            }

            // The indexer overwrites an existing entry instead of throwing as Add would.
            Types[file_extension].Dirs[file_path].Files[file_name] = file;

            Header.indexSize += file.Size();
        }

        public bool Remove(string filepath) {
            string file_name = Path.GetFileNameWithoutExtension(filepath);
            string file_path = Path.GetDirectoryName(filepath).Replace("\\", "/");
            // The archive's root directory is stored as " ": an empty path would end the list.
            if (file_path == "") {
                file_path = " ";
            }
            string file_extension = Path.GetExtension(filepath);

            // Unlike AddFile, a path without an extension returns false rather than throwing.
            if (file_extension.Length == 0) {
                return false;
            }

            file_extension = file_extension.Substring(1);

            // The size and count are only reduced when extension, directory and name all exist.
            if (Types.ContainsKey(file_extension) && Types[file_extension].Dirs.ContainsKey(file_path) && Types[file_extension].Dirs[file_path].Files.ContainsKey(file_name)) {
                Header.indexSize -= Types[file_extension].Dirs[file_path].Files[file_name].Size();
                Types[file_extension].Dirs[file_path].Files.Remove(file_name);
                this.filesCount--;

                return true;
            }

            return false;
        }
        
        /// <summary>
        /// Throws unless path resolves under root. A trailing separator is appended so a path equal
        /// to root passes; the prefix test ignores case. E.g. root C:\out\ with C:\out\..\x
        /// resolves to C:\x\ and is rejected.
        /// </summary>
        private static void EnsureInside(string root, string path) {
            string full = Path.GetFullPath(path);

            if (!full.EndsWith(Path.DirectorySeparatorChar.ToString())) {
                full += Path.DirectorySeparatorChar;
            }

            if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase)) {
                throw new Exception(String.Format("Путь \"{0}\" выходит за пределы папки извлечения", path));
            }
        }

        public void Extract(string basepath) {
            // One-based position shown in the progress line.
            int file = 1;

            // Normalizing root with a trailing separator lets EnsureInside compare plain string
            // prefixes.
            string root = Path.GetFullPath(basepath + Path.DirectorySeparatorChar);
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString())) {
                root += Path.DirectorySeparatorChar;
            }

            foreach (Type type in Types.Values) {
                foreach (Dir dir in type.Dirs.Values) {
                    // Each directory is checked before it is created, and each file path before
                    // anything is deleted or written.
                    EnsureInside(root, Path.Combine(basepath, dir.path));

                    if (!Directory.Exists(Path.Combine(basepath, dir.path))) {
                        Directory.CreateDirectory(Path.Combine(basepath, dir.path));
                    }

                    foreach (Entity entity in dir.Files.Values) {
                        string path = basepath + Path.DirectorySeparatorChar + dir.path + Path.DirectorySeparatorChar + entity.name + "." + type.name;

                        EnsureInside(root, path);

                        // An existing file at the target path is deleted before the entry is
                        // extracted there.
                        if (System.IO.File.Exists(path)) {
                            System.IO.File.Delete(path);
                        }

                        Console.Write(String.Format("[{0}/{1}] {2}", file, this.filesCount, dir.path + "/" + entity.name + "." + type.name));

                        // Passes the output path and the folder that holds the directory file
                        // being read.
                        entity.Extract(path, Path.GetDirectoryName(this.filename));
                        Console.WriteLine(" OK");
                        file++;
                    }
                }
            }
        }
    }
}
