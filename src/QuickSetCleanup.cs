using System;

static class QuickSetCleanup
{
    public static void Run() { }
}
