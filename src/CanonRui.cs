using System;
using System.Collections.Generic;

static class CanonRui
{
    public static string RegisterFtp(string ip, string name, string host, List<string> olds, Action<string> log) { throw new CanonRuiException("응답 없음", false); }
}
