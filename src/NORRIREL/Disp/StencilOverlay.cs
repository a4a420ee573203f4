using System;
using System.Collections.Generic;
using NORRIREL;

using System.Xml.XPath;
using System.Xml.Xsl;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Storage;


using NORRIREL.Engine;

namespace NORRIREL.Disp
{
    /// <summary>
    /// must be animated stencil buffer overlay
    /// </summary>
    public class StencilOverlay
    {
        private WPP theApp;

        // for stencil rendering
        public VertexPositionNormalTexture[] pointList;
        public int numTriangles;
        public short[] TriangleIndices;     // 3 nums per triangle - vertices

        public Texture2D OverlayImage;

        /// <summary>
        /// Image origin is always at (0,0)
        /// Use this to determine width/height when drawing image
        /// </summary>
        private Rectangle IJNControlRect;                



        // for uncontrolled stencil rendering
        // for each unit, always do permanent,accumulative
        public VertexPositionNormalTexture[] pointListUncontrol;
        public int numTrianglesUncontrol;
        public short[] TriangleIndicesUncontrol;     // 3 nums per triangle - vertices

        // for both
        public int numPoints;       // width of image

        // rendering control for java view vs. c++ view
        private Matrix worldMatrix;
        private Matrix viewMatrix;
        private Matrix projectionMatrix;
        private VertexDeclaration vertexDeclaration;
        private BasicEffect basicEffect;

        private float dXScale;
        private float dYScale;
        private int iXOffset;

        //list of all controlpoints to draw
        public List<ControlFan> ControlFans;
        public List<UncontrolFan> UnControlFans;            // can recycle these overlays

        private GraphicsDevice _device;

        // animation params
        private int _numFrames;
        private Rectangle[] _frames;
        private float _frameLengthSec;          // time per frame
        private float _timer;                   // how long it's been since last frame
        private int _currentFrameNo;

        private Rectangle recTest = new Rectangle(0, 0, 1365, 768);

        public Microsoft.Xna.Framework.Graphics.SpriteFont testfont;
        /// <summary>
        /// Starts with animation off: _numFrames of 0 makes CurrentFrame return Rectangle.Empty and
        /// Apply do nothing until SetAnimationParams succeeds.
        /// </summary>
        public StencilOverlay(WPP _theApp)
        {
            theApp = _theApp;
            ControlFans = new List<ControlFan>(4);
            UnControlFans = new List<UncontrolFan>();

            _numFrames = 0;     // invalid
        }

        /// <summary>
        /// Call before InitVertexInfo and before adding fans. The scales and offset default to 0,
        /// which would shrink the control rectangle to zero size and put every scaled point at one
        /// spot.
        /// </summary>
        public void SetScaleFactors(double dX, double dY, int iXOff)
        {
            dXScale = (float)dX;
            dYScale = (float)dY;
            iXOffset = iXOff;
        }

        /// <summary>
        /// Builds the basicEffect that WriteStencilBuffer uses, so this must run first. X gets the
        /// offset but Width does not: X=100, Width=200 with dXScale 1.5 and iXOffset 10 becomes
        /// X=160, Width=300.
        /// </summary>
        public void InitVertexInfo(Rectangle _IJNControlRect, float AspectRatio)
        {
            // set actual pixel dimensions
            IJNControlRect = new Rectangle((int)(_IJNControlRect.X * dXScale) + iXOffset, (int)(_IJNControlRect.Y * dYScale), (int)(_IJNControlRect.Width * dXScale), (int)(_IJNControlRect.Height * dYScale));

            worldMatrix = Matrix.CreateRotationX(0);
            // Camera sits at the origin looking down -Z, with near plane 0.1 and far plane 10.
            // VertexPositionFromMapPoint unprojects through these same matrices, so changing them
            // moves every fan vertex.
            viewMatrix = Matrix.CreateLookAt(Vector3.Zero,
                                    new Vector3(0f, 0f, -5),
                                    Vector3.Up);
            // view angle is 45 deg
            projectionMatrix = Matrix.CreatePerspectiveFieldOfView(MathHelper.ToRadians(45),
                                    AspectRatio, 0.1f, 10);

            // Create the vertex declaration
            vertexDeclaration = VertexPositionNormalTexture.VertexDeclaration;

            // Create and initialize our effect object.
            basicEffect = new BasicEffect(theApp.GraphicsManager.GraphicsDevice);
            basicEffect.DiffuseColor = new Vector3(1, 1, 1);
            basicEffect.Alpha = 1;
            basicEffect.AmbientLightColor = new Vector3(1, 1, 1);
            basicEffect.LightingEnabled = false;

            basicEffect.World = worldMatrix;
            basicEffect.View = viewMatrix;
            basicEffect.Projection = projectionMatrix;

        }

        /// <summary>
        /// Sets reference 0 and relies on the enabled stencil, the Always function and the Replace
        /// operation left by WriteStencilBuffer, so uncontrolled fans reset the pixels they cover
        /// to 0. Because they run after the control fans, they cut holes in the marked area, and
        /// DrawStencil skips those pixels.
        /// </summary>
        public void WriteStencilBufferUncontrol()
        {
            theApp.GraphicsManager.GraphicsDevice.RenderState.ReferenceStencil = 0;

            basicEffect.Begin();
            foreach (EffectPass pass in basicEffect.CurrentTechnique.Passes)
            {
                pass.Begin();

                foreach (UncontrolFan UCF in UnControlFans)
                {
                    // Draw the vertices with the stencil rendering overlay
                    UCF.WriteFanToStencilBuffer(theApp.GraphicsManager.GraphicsDevice);
                }

                pass.End();
            }
            basicEffect.End();
        }

        public void AddControlFan(GraphicsDevice device, ControlFan newCF)
        {
            // The device is stored even when the fan is null. VertexPositionFromMapPoint returns
            // the origin for every point until a device is set.
            _device = device;
            if (newCF != null)
            {
                newCF.MapPointsToVertexPos(this);
                // add fan to list
                ControlFans.Add(newCF);
            }
        }

        public void AddUncontrolFan(GraphicsDevice device, UncontrolFan newUCF)
        {
            // The device is stored even when the fan is null. VertexPositionFromMapPoint returns
            // the origin for every point until a device is set.
            _device = device;
            if (newUCF != null)
            {
                newUCF.MapPointsToVertexPos(this);
                // add fan to list
                UnControlFans.Add(newUCF);
            }
        }


        /// <summary>
        /// bDontScale means pt is already in pixels, and the x offset is added either way. With
        /// dXScale 2, dYScale 2 and iXOffset 10, point (100,50) becomes screen (210,100). Depth 0
        /// unprojects onto the near plane. Every vertex gets the same normal and texture
        /// coordinate.
        /// </summary>
        public VertexPositionNormalTexture VertexPositionFromMapPoint(FloatPoint pt, bool bDontScale)
        {
            float x;        // screen X coord
            float y;        // screen Y coord
            if (bDontScale == true)
            {
                x = (float)pt.X + iXOffset;
                y = (float)pt.Y;
            }
            else
            {
                x = dXScale * (float)pt.X + iXOffset;
                y = dYScale * (float)pt.Y;
            }

            Vector3 val = Vector3.Zero;
            if (_device != null)
            {
                //  reverse transform using z=0 as the resulting value
                val = _device.Viewport.Unproject(new Vector3(x, y, 0), projectionMatrix, viewMatrix, worldMatrix);
            }
            return new VertexPositionNormalTexture(val, Vector3.Forward, Vector2.One);
        }

        public VertexPositionNormalTexture VertexPositionFromMapPoint(FloatPoint pt)
        {
            return VertexPositionFromMapPoint(pt, false);
        }

        /// <summary>
        /// Must run before DrawStencil each frame. The order is: clear the stencil to 0, mark
        /// control fans with 1, overwrite uncontrolled fans with 0, then disable stenciling. Only
        /// the stencil buffer is cleared, so the colour argument has no effect.
        /// </summary>
        public void WriteStencilBuffer()
        {
            // Clear the "stencil bits" to black.
            theApp.GraphicsManager.GraphicsDevice.Clear(ClearOptions.Stencil, Color.Black, 0, 0);

            // Enable stencil operations.
            theApp.GraphicsManager.GraphicsDevice.RenderState.StencilEnable = true;

            // The stencil test always passes and the reference value is written
            // to the stencil buffer for every pixel the fans cover.
            theApp.GraphicsManager.GraphicsDevice.RenderState.StencilFunction = CompareFunction.Always;
            theApp.GraphicsManager.GraphicsDevice.RenderState.StencilPass = StencilOperation.Replace;

            theApp.GraphicsManager.GraphicsDevice.RenderState.ReferenceStencil = 1;

            basicEffect.Begin();

            foreach (EffectPass pass in basicEffect.CurrentTechnique.Passes)
            {
                pass.Begin();
                // draw all control fans
                foreach (ControlFan CF in ControlFans)
                {
                    // Draw the vertices with the stencil rendering overlay
                    CF.WriteToBuffer(theApp.GraphicsManager.GraphicsDevice);
                }
                pass.End();
            }
            basicEffect.End();

            // uncontrol fans
            if (UnControlFans.Count > 0)
                WriteStencilBufferUncontrol();

            theApp.GraphicsManager.GraphicsDevice.RenderState.StencilEnable = false;
        }

        /// <summary>
        /// OverlayImage must already be set because it is dereferenced here. Frames sit side by
        /// side in one row from x=0, so 4 frames of 64x32 need an image at least 256 wide and 32
        /// high. An image that is too small clears OverlayImage and turns animation off.
        /// </summary>
        public void SetAnimationParams(int frameWidth, int frameHeight, int numFrames)
        {
            _numFrames = numFrames;
            _timer = 0;
            _currentFrameNo = 0;

            // - make sure OverlayImage is big enough (this is a sanity check
            // to make sure we return a valid value from CurrentFrame
            if (OverlayImage.Height < frameHeight || OverlayImage.Width < (frameWidth * numFrames))
            {
                // not a valid image
                OverlayImage = null;
                _numFrames = 0;
            }
            // When this block is skipped, _frames keeps any earlier array, but CurrentFrame
            // ignores it while _numFrames is 0.
            if (_numFrames > 0)
            {
                // create a rect per frame
                _frames = new Rectangle[numFrames];
                for (int i = 0; i < _numFrames; i++)
                {
                    // frames are stored left -> right
                    _frames[i] = new Rectangle(i * frameWidth, 0,
                        frameWidth, frameHeight);
                }
            }
        }

        /// <summary>
        /// Use these instead of timer params if we don't need to change
        /// the animation after we set it up
        /// </summary>
        public int FramesPerSecond
        {
            get
            {
                return (int)(1.0f / _frameLengthSec);
            }
            set
            {
                // Setting 0 gives an infinite frame length in float arithmetic, so Apply never
                // advances. If this is never set, the length stays 0 and Apply advances one frame
                // per call.
                _frameLengthSec = 1.0f / value;
            }
        }

        /// <summary>
        /// current Rect image frame to draw
        /// </summary>
        public Rectangle CurrentFrame
        {
            get
            {
                // Guards the array index while animation is off.
                if (_currentFrameNo < _numFrames)
                {
                    return _frames[_currentFrameNo];
                }
                else
                {
                    return Rectangle.Empty;
                }
            }
        }

        public void Apply(GameTime gameTime)
        {
            if (_numFrames > 0)
            {
                _timer += (float)gameTime.ElapsedGameTime.TotalSeconds;
                if ((_timer >= _frameLengthSec) && (_numFrames > 0))
                {
                    // Resetting to 0 instead of subtracting drops the leftover time, so at most
                    // one frame advances per call. At 10 frames per second with 60 updates per
                    // second, a frame lasts about 6 updates.
                    _timer = 0;
                    // Wraps to the first frame after the last one, so with 4 frames, frame 3 goes
                    // to 0.
                    _currentFrameNo = (_currentFrameNo + 1) % _numFrames;
                }
            }
        }

        /// <summary>
        /// Draws only where the stencil equals 1, meaning inside control fans but outside
        /// uncontrolled fans. WriteStencilBuffer must have run since the last stencil clear.
        /// </summary>
        public void DrawStencil(SpriteBatch spriteBatch)
        {
            theApp.GraphicsManager.GraphicsDevice.RenderState.StencilEnable = true;
            theApp.GraphicsManager.GraphicsDevice.RenderState.ReferenceStencil = 1;
            theApp.GraphicsManager.GraphicsDevice.RenderState.StencilFunction = CompareFunction.Equal;

            // draw the overlay only where the stencil buffer was marked
            spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.NonPremultiplied, null, theApp.GraphicsManager.GraphicsDevice.RenderState.Current, null);
            Color shade = new Color(255, 255, 255, 92); // .36(my alpha)

            if (_numFrames > 0)
            {
                // The current frame's source rectangle is stretched to fill IJNControlRect.
                spriteBatch.Draw(OverlayImage, IJNControlRect,
                    CurrentFrame, shade);
            }
            else
            {
                spriteBatch.Draw(OverlayImage, IJNControlRect,
                    shade);
            }

            spriteBatch.End();

            theApp.GraphicsManager.GraphicsDevice.RenderState.StencilEnable = false;
        }

    }

    /// <summary>
    /// Overlay effect
    /// Allow it to pulsate between centered color and alt color
    /// </summary>
    public class FlashEffect : DispEffectObject
    {
        public bool bIsActive;

        protected TimeSpan _effectStartTime;
        protected TimeSpan _effectDuration;
        protected byte _startAlpha;
        protected byte _endAlpha;
        protected float alphaRange;

        public FlashEffect(DispNode dNode,
        TimeSpan effectStart, TimeSpan effectDuration,
        byte startAlpha, byte endAlpha)
        {
            dispNode = dNode;
            _effectStartTime = effectStart;
            _effectDuration = effectDuration;
            _startAlpha = startAlpha;
            _endAlpha = endAlpha;
            CalcAlphaRange();
        }

        /// <summary>
        /// Alpha follows a sine with one full cycle every _effectDuration seconds and stays between
        /// _startAlpha and _endAlpha. The phase comes from total real time, not from the start
        /// time, so alpha at the start time is not necessarily _startAlpha. A zero duration returns
        /// early, which avoids dividing by zero and leaves alpha unchanged.
        /// </summary>
        public override void Apply(GameTime gameTime)
        {
            // format: (1/2) * (A1 + Asin(wt)) where W = (2 * pi * f), 1/2 period = 1/2f (1/2f = effectDuration)
            // A = endAlpha-startAlpha

            // set to default if we don't like our initial parameters
            if (dispNode == null || _effectDuration.Ticks == 0)
            {
                return;
            }

            if (bIsActive)
            {
                // overlap painting messes this up since we aren't restarting
                float divisor = (float)Math.Sin(2 *
                    Math.PI *
                    ((float)gameTime.TotalRealTime.TotalSeconds / (float)_effectDuration.TotalSeconds));

                // Maps the sine from -1..1 to 0..1. With start 50 and end 250 the range is 200, so
                // a multiplier of 0.5 gives alpha 150. If end is below start the range is
                // negative, but alpha still stays between the two values, so the byte cast never
                // wraps.
                float multiplier = (divisor + 1) / 2;
                // check if we hit our time yet
                if (gameTime.TotalRealTime.Ticks > _effectStartTime.Ticks)
                {
                    dispNode.Alpha = (byte)(_startAlpha + (multiplier * alphaRange));
                }
            }
            else
            {
                // set alpha back to initial alpha
                dispNode.Alpha = _startAlpha;
            }

        }

        protected void CalcAlphaRange()
        {
            // The result is signed. Every property setter recomputes it.
            alphaRange = _endAlpha - _startAlpha;
        }

        public TimeSpan EffectStartTime 
        { 
            get { return _effectStartTime; }
            set { _effectStartTime = value; CalcAlphaRange(); } 
        }
        public TimeSpan EffectDuration 
        {
            get { return _effectDuration; }
            set { _effectDuration = value; CalcAlphaRange(); } 
        }
        public byte StartAlpha 
        {
            get { return _startAlpha; }
            set { _startAlpha = value; CalcAlphaRange(); } 
        }
        public byte EndAlpha 
        {
            get { return _endAlpha; }
            set { _endAlpha = value; CalcAlphaRange(); } 
        }
    }
}
