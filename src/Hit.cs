/*
 * Pairs an identifier and a floating-point rectangle with an action to run when clicked.
 */
using System;
using System.Drawing;

namespace FreightTrain.Launcher
{
    class Hit
    {
        public string Id;
        public RectangleF Rect;
        public Action Click;
    }
}
