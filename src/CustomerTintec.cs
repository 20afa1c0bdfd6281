using System;

static class CustomerTintec
{
    public static string ProfileId() { throw new NotImplementedException(); }
    public static string Download(string id) { throw new NotImplementedException(); }
    public static void Delete() { }
}
