/*
 * Exception carrying a message plus a Busy flag fixed at construction.
 */
using System;

sealed class CanonRuiException : Exception
{
    // 잠금 때문에 못 한 시도와 진짜 실패를 구분
    public readonly bool Busy;
    public CanonRuiException(string message, bool busy) : base(message) { Busy = busy; }
}
