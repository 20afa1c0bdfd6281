using System;
using System.Collections.Generic;

static class FolderScanStore
{
    public sealed class Entry { public string Kind; }
    public static List<Entry> Load() { return new List<Entry>(); }
    public static List<string> FixAll(bool log) { return new List<string>(); }
}
