using System;
using System.Collections.Generic;

static class Heartbeat
{
    public static void Start(Receiver receiver) { }
    public static List<string> Targets() { return new List<string>(); }
    public static List<Dictionary<string, object>> Counters() { return new List<Dictionary<string, object>>(); }
    public static void Report(List<Dictionary<string, object>> counters) { }
}
