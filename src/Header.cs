/*
 * Holds the three header values read first from a directory file.
 */
namespace Dota2Slasher.VPK.DirFile {
    class Header {
        public uint magic;
        public uint version;
        public uint indexSize;

        public Header() {

        }
    }
}
