using System;

static class DriverFiles
{
    public const int Revision = 1;
    public static bool Excluded(string path, string hash, long size) { throw new NotImplementedException(); }
    public static bool ExcludedFile(string file, string relative) { throw new NotImplementedException(); }
}
