using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using NORRIREL.Disp;
using NORRIREL.Elements;

namespace NORRIREL.Engine
{
    /// <summary>
    /// A fan of triangles around an origin on the map (1024x768 map pixels) covering an area of Japanese control.
    /// The rim runs through the ends of consecutive radials (angle from the origin, control distance), along a
    /// curve or a straight line. StencilOverlay maps the points to vertices and writes the fan into the stencil
    /// buffer. MonoGame has no triangle fans, so the fan is drawn as an indexed triangle list.
    /// </summary>
    public class ControlFan
    {
        public bool _UseStrightLines;       // straight rim between all radials
        public Location _controlLoc;        // if set, the fan shows only while Japan holds this location

        protected GameNode _gn;
        protected List<FloatPoint> _points;     // [0] is the origin
        protected VertexPositionNormalTexture[] _vertices;
        protected short[] _indices;
        protected int _numTriangles;
        protected bool _bUpdateControlRect;

        private const float CurveStepPixels = 8.0f;     // rim segment length along curves

        private static readonly BlendState NoColorWrite = new BlendState { ColorWriteChannels = ColorWriteChannels.None };

        public ControlFan(GameNode gn, int size)
        {
            _gn = gn;
            _points = new List<FloatPoint>(Math.Max(size, 3));
            _bUpdateControlRect = true;
        }

        /// <summary>
        /// Start a new fan at the origin (clears earlier points).
        /// </summary>
        public void AddOrigin(float x, float y)
        {
            _points.Clear();
            _vertices = null;
            _numTriangles = 0;
            AddPoint(x, y);
        }

        public void AddPoint(float x, float y)
        {
            FloatPoint pt;
            pt.X = x;
            pt.Y = y;
            _points.Add(pt);
            if (_bUpdateControlRect && _gn != null)
                _gn.UpdateControlRect(new Point((int)x, (int)y));
        }

        private void AddRadialPoint(float angle, float distance)
        {
            FloatPoint origin = _points[0];
            AddPoint(origin.X + distance * (float)Math.Cos(angle), origin.Y + distance * (float)Math.Sin(angle));
        }

        /// <summary>
        /// Add the rim from the end of radial a to the end of radial b (the first call also adds a's end).
        /// The rim turns the short way round; it is straight if the fan or radial a asks for it.
        /// </summary>
        public void VPTFromRCL(ref GameNode.RadialControl a, ref GameNode.RadialControl b)
        {
            if (_points.Count == 0)
                return;
            if (_points.Count == 1)
                AddRadialPoint(a._angleFromOrigin, a._controlDistance);

            double turn = b._angleFromOrigin - a._angleFromOrigin;
            while (turn > Math.PI) turn -= 2 * Math.PI;
            while (turn < -Math.PI) turn += 2 * Math.PI;

            int steps = 1;
            if (!_UseStrightLines && !a._bStraightLine)
            {
                float radius = Math.Max(a._controlDistance, b._controlDistance);
                steps = Math.Max(1, (int)(Math.Abs(turn) * radius / CurveStepPixels));
            }
            for (int i = 1; i <= steps; i++)
            {
                double f = (double)i / steps;
                AddRadialPoint((float)(a._angleFromOrigin + turn * f),
                    (float)(a._controlDistance + (b._controlDistance - a._controlDistance) * f));
            }
        }

        /// <summary>
        /// Triangles (origin, rim point i, rim point i+1).
        /// </summary>
        public void MakeIndices()
        {
            _numTriangles = Math.Max(0, _points.Count - 2);
            _indices = new short[_numTriangles * 3];
            for (int i = 0; i < _numTriangles; i++)
            {
                _indices[i * 3] = 0;
                _indices[i * 3 + 1] = (short)(i + 1);
                _indices[i * 3 + 2] = (short)(i + 2);
            }
        }

        public void MapPointsToVertexPos(StencilOverlay so)
        {
            _vertices = new VertexPositionNormalTexture[_points.Count];
            for (int i = 0; i < _points.Count; i++)
                _vertices[i] = so.VertexPositionFromMapPoint(_points[i]);
        }

        /// <summary>
        /// Draw the triangles with the device's current stencil settings, writing no colour.
        /// </summary>
        public void WriteToBuffer(GraphicsDevice device)
        {
            if (_controlLoc != null && _controlLoc.side != sides.Japan)
                return;
            if (device == null || _vertices == null || _indices == null || _numTriangles == 0
                || _vertices.Length < _points.Count)
                return;

            BlendState oldBlend = device.BlendState;
            RasterizerState oldRaster = device.RasterizerState;
            device.BlendState = NoColorWrite;
            device.RasterizerState = RasterizerState.CullNone;  // winding depends on the rim direction
            device.DrawUserIndexedPrimitives(PrimitiveType.TriangleList, _vertices, 0, _vertices.Length,
                _indices, 0, _numTriangles);
            device.BlendState = oldBlend;
            device.RasterizerState = oldRaster;
        }
    }

    /// <summary>
    /// A disc around a base that is not Japanese inside the control area: written with reference 0
    /// it cuts a hole in the control overlay.
    /// </summary>
    public class UncontrolFan : ControlFan
    {
        private const int NumSegments = 16;

        public UncontrolFan(GameNode gn)
            : base(gn, NumSegments + 2)
        {
            _bUpdateControlRect = false;
        }

        public void MakeFanForLocation(Point pt, int radius)
        {
            AddOrigin(pt.X, pt.Y);
            for (int i = 0; i <= NumSegments; i++)
            {
                double angle = 2 * Math.PI * i / NumSegments;
                AddPoint(pt.X + radius * (float)Math.Cos(angle), pt.Y + radius * (float)Math.Sin(angle));
            }
            MakeIndices();
        }

        // the fan is made around Location.MapPoint, which is already scaled to the screen
        public new void MapPointsToVertexPos(StencilOverlay so)
        {
            _vertices = new VertexPositionNormalTexture[_points.Count];
            for (int i = 0; i < _points.Count; i++)
                _vertices[i] = so.VertexPositionFromMapPoint(_points[i], true);
        }

        public void WriteFanToStencilBuffer(GraphicsDevice device)
        {
            WriteToBuffer(device);
        }
    }
}
