using System;
using System.Collections.Generic;

namespace Dota2Slasher.VPK.DirFile {
    /// <summary>
    /// Groups entries under one directory path within a type, keyed by entry name.
    /// </summary>
    class Dir {
        public string path;
        public Dictionary<string, Entity> Files = new Dictionary<string, Entity>();

        public Dir() {

        }
    }
}
