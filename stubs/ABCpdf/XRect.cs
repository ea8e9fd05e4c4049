// Stand-in for WebSupergoo ABCpdf 11's XRect: a rectangle in points, set by a paper name or by
// "left bottom right top".
using System;
using System.Globalization;
using System.Linq;

namespace WebSupergoo.ABCpdf11
{
    public class XRect
    {
        public double Left { get; set; }
        public double Bottom { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }

        public string String
        {
            get { return string.Join(" ", new[] { Left, Bottom, Left + Width, Bottom + Height }.Select(v => v.ToString(CultureInfo.InvariantCulture))); }
            set
            {
                // A4 is the only paper name known here; ABCpdf accepts other paper names too.
                if (string.Equals(value, "A4", StringComparison.OrdinalIgnoreCase))
                    value = "0 0 595 842";
                var v = value.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(p => double.Parse(p, CultureInfo.InvariantCulture)).ToArray();
                if (v.Length != 4)
                    throw new FormatException("A rectangle is 'left bottom right top': " + value);
                Left = v[0];
                Bottom = v[1];
                Width = v[2] - v[0];
                Height = v[3] - v[1];
            }
        }
    }
}
