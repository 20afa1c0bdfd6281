/*
 * Plain settable properties describing a phone approval ticket, with no logic of their own.
 */
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using System.Web.Script.Serialization;

public sealed class PhoneTicket {
    public string id { get; set; }
    public string token { get; set; }
    public string code { get; set; }
    public long expires { get; set; }
    public bool notification { get; set; }
    public string Machine { get; set; }
}
