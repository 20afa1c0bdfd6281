using System;
using System.Threading;

sealed class VerifiedFiles
{
    public int Reused, Hashed;
    public VerifiedFiles(string storeJson, CancellationToken token) { }
    public bool Match(string path, NasFile file) { throw new NotImplementedException(); }
    public void Record(string path, string hash) { throw new NotImplementedException(); }
    public void Save() { throw new NotImplementedException(); }
    public static void Copy(string source, string target, CancellationToken token) { throw new NotImplementedException(); }
    public static string Hash(string path, CancellationToken token) { throw new NotImplementedException(); }
}
