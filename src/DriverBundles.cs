using System;
using System.Collections.Generic;
using System.Threading;

static class DriverBundles
{
    public static bool IsBundle(string path) { throw new NotImplementedException(); }
    public static bool IsBundleName(string fileName) { throw new NotImplementedException(); }
    public static string Folder(string path) { throw new NotImplementedException(); }
    public static List<NasFile> Members(List<NasFile> files, NasFile bundle) { throw new NotImplementedException(); }
    public static void Extract(string archive, List<NasFile> members, string cache, VerifiedFiles verified, CancellationToken token, Action<string> progress) { throw new NotImplementedException(); }
}
