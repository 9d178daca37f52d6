/*
 * Reads a stream from its current position to the end into a new byte array, or returns null for a
 * null stream.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace PRIBETIX.Shared.Extensions {
    public static class StreamExtensions {
        public static byte[] ToByteArray(this Stream input) {
            if (input == null) return null;
            using(MemoryStream ms = new()) {
                input.CopyTo(ms);
                return ms.ToArray();
            }
        }
    }
}
