// Stand-in for WebSupergoo ABCpdf 11's XTransform: keeps the rotation and translation applied.
namespace WebSupergoo.ABCpdf11
{
    public class XTransform
    {
        public double Angle { get; private set; }
        public double OffsetX { get; private set; }
        public double OffsetY { get; private set; }

        public void Rotate(double angle, double anchorX, double anchorY)
        {
            Angle += angle;
        }

        public void Translate(double x, double y)
        {
            OffsetX += x;
            OffsetY += y;
        }
    }
}
