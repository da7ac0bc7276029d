/*
 * Groups one extension's directories, keyed by path, within the parsed directory tree.
 */
using System;
using System.Collections.Generic;

namespace Dota2Slasher.VPK.DirFile {
    class Type {
        public string name;
        public Dictionary<string, Dir> Dirs = new Dictionary<string, Dir>();

        public Type() {
            
        }
    }
}
