/*
 * Holds one table entry: path, type, address and size as text, a numeric handle and a raw value.
 */
using System;

namespace Welsarel.Studio.Axes
{
    class IecSymbol
    {
        public string Path { get; set; }
        public string Type { get; set; }
        public string Addr { get; set; }
        public string Size { get; set; }
        public int Handle { get; set; }
        public byte[] Value { get; set; }
    }
}
