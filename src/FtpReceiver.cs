/*
 * FTP scan receive for printers that cannot scan over WSD: a small RFC 959 server in passive mode
 * that knows only the commands a scanner's FTP client sends (USER, PASS, SYST, FEAT, OPTS, PWD,
 * CWD, TYPE, PASV, EPSV, STOR, LIST, NLST, NOOP, QUIT). A client logs in with Config.FtpUser and
 * Config.FtpPassword, or as anonymous/ftp with any password when FtpAllowAnonymous is set. Every
 * STOR lands in Config.SaveFolder under its own file name, given a _2, _3 ... suffix rather than
 * overwriting, whatever folder the client changed to; the finished file is handed to
 * Receiver.FtpSaved. Start throws when the port is taken, which Receiver turns into "FTP off".
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

// FTP 스캔 수신 — WSD 스캔이 안 되는 복합기가 이 PC로 FTP 전송
sealed class FtpReceiver
{
    readonly Receiver receiver;
    TcpListener listener;
    /// <summary>
    /// Open control connections, closed by Stop so no session outlives the receiver.
    /// </summary>
    readonly List<TcpClient> sessions = new List<TcpClient>();
    volatile bool stopping;

    public FtpReceiver(Receiver receiver) { this.receiver = receiver; }

    /// <summary>
    /// Opens the control port on every address; a SocketException (port in use) reaches the caller.
    /// </summary>
    public void Start()
    {
        listener = new TcpListener(IPAddress.Any, receiver.Config.FtpPort);
        listener.Start();
        new Thread(() =>
        {
            while (!stopping)
            {
                TcpClient c;
                try { c = listener.AcceptTcpClient(); }
                catch { if (stopping) break; continue; }
                lock (sessions) sessions.Add(c);
                ThreadPool.QueueUserWorkItem(_ => Session(c));
            }
        }) { IsBackground = true, Name = "ftp-accept" }.Start();
    }

    public void Stop()
    {
        stopping = true;
        try { listener.Stop(); } catch { }
        lock (sessions) foreach (var c in sessions) try { c.Close(); } catch { }
    }

    /// <summary>
    /// One control connection: reads command lines (UTF-8, so Korean file names survive) and
    /// answers each with an RFC 959 reply. Only USER, PASS, SYST, FEAT, OPTS, NOOP and QUIT work
    /// before login.
    /// </summary>
    void Session(TcpClient c)
    {
        string remote = ((IPEndPoint)c.Client.RemoteEndPoint).Address.ToString();
        TcpListener pasv = null;
        try
        {
            using (c)
            using (var ns = c.GetStream())
            {
                var reader = new StreamReader(ns, new UTF8Encoding(false));
                var writer = new StreamWriter(ns, new UTF8Encoding(false)) { NewLine = "\r\n", AutoFlush = true };
                writer.WriteLine("220 dortaren 스캔 수신 FTP");
                string user = null, cwd = "/";
                bool loggedIn = false;
                string line;
                while (!stopping && (line = reader.ReadLine()) != null)
                {
                    int sp = line.IndexOf(' ');
                    string cmd = (sp < 0 ? line : line.Substring(0, sp)).ToUpperInvariant();
                    string arg = sp < 0 ? "" : line.Substring(sp + 1);
                    if (!loggedIn && !new[] { "USER", "PASS", "SYST", "FEAT", "OPTS", "NOOP", "QUIT" }.Contains(cmd))
                    {
                        writer.WriteLine("530 Please login with USER and PASS.");
                        continue;
                    }
                    switch (cmd)
                    {
                        case "USER": user = arg; loggedIn = false; writer.WriteLine("331 Password required."); break;
                        case "PASS":
                            var cfg = receiver.Config;
                            bool anon = cfg.FtpAllowAnonymous && (string.Equals(user, "anonymous", StringComparison.OrdinalIgnoreCase) || string.Equals(user, "ftp", StringComparison.OrdinalIgnoreCase));
                            loggedIn = user != null && (anon || (user == cfg.FtpUser && arg == cfg.FtpPassword));
                            if (loggedIn) writer.WriteLine("230 Login successful.");
                            else { Receiver.Log(remote + " FTP 로그인 거부: " + user); writer.WriteLine("530 Login incorrect."); }
                            break;
                        case "SYST": writer.WriteLine("215 UNIX Type: L8"); break;
                        case "FEAT": writer.WriteLine("211-Features:"); writer.WriteLine(" EPSV"); writer.WriteLine(" PASV"); writer.WriteLine(" UTF8"); writer.WriteLine("211 End"); break;
                        case "OPTS": writer.WriteLine(arg.ToUpperInvariant().StartsWith("UTF8") ? "200 UTF8 set to on" : "501 Option not understood."); break;
                        case "NOOP": writer.WriteLine("200 NOOP ok."); break;
                        case "PWD": writer.WriteLine("257 \"" + cwd.Replace("\"", "\"\"") + "\" is the current directory"); break;
                        case "CWD":
                            // Folders are accepted as named, so a device set to e.g. /scan works;
                            // every file still goes to the save folder.
                            cwd = arg.StartsWith("/") ? arg : (cwd.TrimEnd('/') + "/" + arg);
                            writer.WriteLine("250 Directory successfully changed.");
                            break;
                        case "TYPE": writer.WriteLine("200 Type set to " + arg + "."); break;
                        case "PASV":
                        case "EPSV":
                            if (pasv != null) try { pasv.Stop(); } catch { }
                            // The data port opens on the address the client reached this server on.
                            var local = ((IPEndPoint)c.Client.LocalEndPoint).Address;
                            pasv = new TcpListener(local, 0);
                            pasv.Start();
                            int port = ((IPEndPoint)pasv.LocalEndpoint).Port;
                            writer.WriteLine(cmd == "EPSV" ? "229 Entering Extended Passive Mode (|||" + port + "|)"
                                : "227 Entering Passive Mode (" + local.ToString().Replace('.', ',') + "," + (port >> 8) + "," + (port & 255) + ").");
                            break;
                        case "STOR":
                        case "LIST":
                        case "NLST":
                            if (pasv == null) { writer.WriteLine("425 Use PASV or EPSV first."); break; }
                            Transfer(cmd, arg, pasv, writer, remote);
                            pasv = null;
                            break;
                        case "QUIT": writer.WriteLine("221 Goodbye."); return;
                        default: writer.WriteLine("502 Command not implemented."); break;
                    }
                }
            }
        }
        catch (Exception e) { if (!stopping) Receiver.Log(remote + " FTP 연결 오류: " + e.Message); }
        finally
        {
            if (pasv != null) try { pasv.Stop(); } catch { }
            lock (sessions) sessions.Remove(c);
        }
    }

    /// <summary>
    /// Answers 150, waits up to 30 seconds for the client on the passive port, then receives a
    /// file (STOR) or sends the save folder's file list (LIST in ls -l form, NLST names only). A
    /// broken upload leaves no partial file behind.
    /// </summary>
    void Transfer(string cmd, string arg, TcpListener pasv, StreamWriter writer, string remote)
    {
        string folder = receiver.Config.SaveFolder, path = null;
        FileStream fs = null;
        try
        {
            if (cmd == "STOR")
            {
                // Only the last part of the name counts: "/scan/doc.pdf" and "..\doc.pdf" both
                // become doc.pdf in the save folder.
                string name = arg.Replace('\\', '/').Split('/').Last();
                if (name == "" || name == "." || name == ".." || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                {
                    writer.WriteLine("553 File name not allowed.");
                    return;
                }
                Directory.CreateDirectory(folder);
                // CreateNew never replaces a file that appeared since Unique looked.
                while (fs == null)
                {
                    path = Receiver.Unique(Path.Combine(folder, name));
                    try { fs = new FileStream(path, FileMode.CreateNew, FileAccess.Write); }
                    catch (IOException) when (File.Exists(path)) { }
                }
            }
            writer.WriteLine(cmd == "STOR" ? "150 Ok to send data." : "150 Here comes the directory listing.");
            var accept = pasv.AcceptTcpClientAsync();
            if (!accept.Wait(30000)) throw new IOException("데이터 연결 없음");
            using (var data = accept.Result)
            using (var ds = data.GetStream())
            {
                if (fs != null)
                {
                    ds.CopyTo(fs);
                    fs.Close();
                }
                else
                {
                    var sb = new StringBuilder();
                    if (Directory.Exists(folder))
                        foreach (var fi in new DirectoryInfo(folder).GetFiles().OrderBy(x => x.Name))
                            sb.Append(cmd == "NLST" ? fi.Name : "-rw-r--r-- 1 ftp ftp " + fi.Length + " " + fi.LastWriteTime.ToString("MMM dd HH:mm", CultureInfo.InvariantCulture) + " " + fi.Name).Append("\r\n");
                    byte[] b = Encoding.UTF8.GetBytes(sb.ToString());
                    ds.Write(b, 0, b.Length);
                }
            }
            writer.WriteLine(fs != null ? "226 Transfer complete." : "226 Directory send OK.");
            if (fs != null) receiver.FtpSaved(path, remote);
        }
        catch (Exception e)
        {
            Receiver.Log(remote + " FTP 전송 실패: " + e.Message);
            if (fs != null) { try { fs.Close(); File.Delete(path); } catch { } }
            try { writer.WriteLine("426 Connection closed; transfer aborted."); } catch { }
        }
        finally { try { pasv.Stop(); } catch { } }
    }
}
