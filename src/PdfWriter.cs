using System;
using System.Collections.Generic;

static class PdfWriter
{
    public static void WriteJpegs(string path, List<byte[]> jpegs) { throw new NotImplementedException(); }
}
