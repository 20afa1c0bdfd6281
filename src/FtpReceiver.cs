using System;

sealed class FtpReceiver
{
    public FtpReceiver(Receiver receiver) { }
    public void Start() { throw new NotImplementedException(); }
    public void Stop() { }
}
