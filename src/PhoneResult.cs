/*
 * Pairs a phone approval status with the signed license envelope it may carry.
 */
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using System.Web.Script.Serialization;

public sealed class PhoneResult {
    public string status { get; set; }
    public LicenseEnvelope license { get; set; }
}
