/*
 * A drawing surface the host hands in through SimpleLib.GetPainter, for visualizing envelopes.
 */
using System.Drawing;
using System.Numerics;

namespace SimpleCore
{
    public interface VirtualPainter
    {
        void DrawLine(Color color, Vector2 from, Vector2 to, bool dashed, bool arrow, int width);
    }
}
