using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.IO.Compression;
using System.Windows.Forms;

namespace FreightTrain.Launcher
{
    /// <summary>
    /// Ties an area, known by Id, to the action run for it.
    /// </summary>
    class Hit
    {
        public string Id;
        public RectangleF Rect;
        public Action Click;
    }
}
