using System.Collections;
using System.Net;
using System.Windows.Forms;

sealed class IpOrder : IComparer
{
    public int Compare(object x, object y)
    {
        var left = x as ListViewItem;
        var right = y as ListViewItem;
        IPAddress a, b;
        if (left == null || right == null || !IPAddress.TryParse(left.Text, out a) || !IPAddress.TryParse(right.Text, out b))
            return string.CompareOrdinal(left == null ? "" : left.Text, right == null ? "" : right.Text);
        var left4 = a.GetAddressBytes(); var right4 = b.GetAddressBytes();
        for (var i = 0; i < left4.Length && i < right4.Length; i++)
        {
            var result = left4[i].CompareTo(right4[i]);
            if (result != 0) return result;
        }
        return 0;
    }
}
