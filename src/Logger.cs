using System;

namespace Dota2Slasher {
    class Logger {
        /// <summary>
        /// Prints the message on its own line.
        /// </summary>
        public static void Info(string message) {
            Console.WriteLine(message);
        }
    }
}
