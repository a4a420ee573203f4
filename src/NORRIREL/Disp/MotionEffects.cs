using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using NORRIREL.Engine;

namespace NORRIREL.Disp
{
    /// <summary>
    /// Turns the picture of a node to _finalAngle (radians) in _milli ms after _delayMS. The turn is made of
    /// legs (start time _legTs, duration _legTd, start angle _legRs, turn _legRd, each eased); with _bWobble
    /// it overshoots and settles, less for a heavier _physicsMass.
    /// </summary>
    public class RotateEffect : DispEffectObject
    {
        public bool bActive;

        protected float _startAngle;
        protected float _finalAngle;
        protected double _physicsMass;
        protected bool _bWobble;

        protected int _numLegs;
        protected double[] _legTs;
        protected double[] _legTd;
        protected float[] _legRs;
        protected float[] _legRd;

        public RotateEffect()
        {
            bActive = false;
            _physicsMass = 1.0;
        }

        public RotateEffect(DispNode node, float angle, int milliseconds, int delayMS, double mass, bool bWobble)
            : this()
        {
            dispNode = node;
            _finalAngle = angle;
            _milli = milliseconds;
            _delayMS = delayMS;
            _physicsMass = mass;
            _bWobble = bWobble;
        }

        protected virtual void Init(GameTime gameTime)
        {
            _startAngle = dispNode.PictureRotation;
            _startMs = gameTime.TotalGameTime.TotalMilliseconds + _delayMS;
            bActive = true;
            IsComplete = false;
            InitLegs();
        }

        protected virtual void InitLegs()
        {
            float turn = _finalAngle - _startAngle;
            if (_bWobble)
            {
                float over = (float)(0.1 * turn / Math.Max(_physicsMass, 0.1));
                _numLegs = 3;
                _legTd = new double[] { 0.7 * _milli, 0.2 * _milli, 0.1 * _milli };
                _legRd = new float[] { turn + over, -1.5f * over, 0.5f * over };
            }
            else
            {
                _numLegs = 1;
                _legTd = new double[] { _milli };
                _legRd = new float[] { turn };
            }
            _legTs = new double[_numLegs];
            _legRs = new float[_numLegs];
            _legRs[0] = _startAngle;
            for (int i = 1; i < _numLegs; i++)
            {
                _legTs[i] = _legTs[i - 1] + _legTd[i - 1];
                _legRs[i] = _legRs[i - 1] + _legRd[i - 1];
            }
        }

        public override void Apply(GameTime gameTime)
        {
            if (dispNode == null || IsComplete)
                return;
            if (!bActive)
                Init(gameTime);

            double t = gameTime.TotalGameTime.TotalMilliseconds - _startMs;
            if (t < 0)
                return;

            for (int i = 0; i < _numLegs; i++)
            {
                if (t < _legTs[i] + _legTd[i])
                {
                    double f = (t - _legTs[i]) / _legTd[i];
                    dispNode.PictureRotation = _legRs[i] + _legRd[i] * (float)Ease(f);
                    return;
                }
            }

            dispNode.PictureRotation = _finalAngle;
            bActive = false;
            Finish();
        }
    }

    /// <summary>
    /// Slides a node to the screen point ptTo (an offset from where it starts if bRelative) in _milli ms
    /// after _delayMS. At the end the node stays there if bLeaveAtEnd, else it goes back to where it started.
    /// </summary>
    public class MoveEffect : DispEffectObject
    {
        public bool bLeaveAtEnd;

        protected Point _ptFrom;
        protected Point _ptTo;
        protected bool _bRelative;
        protected bool _bStarted;

        public MoveEffect(DispNode node, Point ptTo, int milliseconds, int delayMS, bool bRelative)
        {
            dispNode = node;
            _ptTo = ptTo;
            _milli = milliseconds;
            _delayMS = delayMS;
            _bRelative = bRelative;
            bLeaveAtEnd = false;
        }

        /// <summary>
        /// Head for a new point from wherever the node is now, taking milliseconds.
        /// </summary>
        public void SetNewParams(Point ptTo, int milliseconds)
        {
            _ptTo = ptTo;
            _milli = milliseconds;
            _delayMS = 0;
            _bStarted = false;
        }

        public override void Apply(GameTime gameTime)
        {
            if (dispNode == null || IsComplete)
                return;

            double now = gameTime.TotalGameTime.TotalMilliseconds;
            if (!_bStarted)
            {
                _bStarted = true;
                _startMs = now + _delayMS;
                _ptFrom = dispNode.ScreenPos;
                if (_bRelative)
                    _ptTo = new Point(_ptFrom.X + _ptTo.X, _ptFrom.Y + _ptTo.Y);
            }

            double t = now - _startMs;
            if (t < 0)
                return;

            if (_milli <= 0 || t >= _milli)
            {
                dispNode.ScreenPos = bLeaveAtEnd ? _ptTo : _ptFrom;
                Finish();
                return;
            }

            double f = Ease(t / _milli);
            dispNode.ScreenPos = new Point((int)Math.Round(_ptFrom.X + (_ptTo.X - _ptFrom.X) * f),
                (int)Math.Round(_ptFrom.Y + (_ptTo.Y - _ptFrom.Y) * f));
        }
    }

    /// <summary>
    /// A floating node (text over a picture) that the effect puts on its screen, drifts from where it is
    /// placed to _ptEnd during _milli ms (slowly at first) after _delayMS, then removes.
    /// </summary>
    public class SelfDeletingEffect : DispEffectObject
    {
        protected Point _ptStart;
        protected Point _ptEnd;
        protected bool _bStarted;
        protected double _progress;         // 0..1 through the effect, negative while delayed

        public SelfDeletingEffect()
        {
            _milli = 2500;
            dispNode = new DispNode();
            dispNode._IsFloatingEffect = true;
            dispNode.IgnoreHitTest = true;
            dispNode.TextColor = Color.White;
        }

        public Color TextColor
        {
            get { return dispNode.TextColor; }
            set { dispNode.TextColor = value; }
        }

        /// <summary>
        /// Set up the node: dispRect and ptEnd are screen positions.
        /// </summary>
        protected void InitDispNode(string text, Texture2D picture, Rectangle dispRect, Point ptEnd, int delayMS)
        {
            dispNode.Text = text;
            dispNode.Picture = picture;
            dispNode.DispRect = dispRect;
            _ptStart = new Point(dispRect.X, dispRect.Y);
            _ptEnd = ptEnd;
            _delayMS = delayMS;
            dispNode.IsVisible = (delayMS <= 0);
        }

        public override void SetParentState(Screen parent)
        {
            base.SetParentState(parent);
            if (parent != null && dispNode.Parent == null)
                parent.AddDispNode(dispNode);
        }

        public override void Apply(GameTime gameTime)
        {
            if (IsComplete)
                return;

            double now = gameTime.TotalGameTime.TotalMilliseconds;
            if (!_bStarted)
            {
                _bStarted = true;
                _startMs = now + _delayMS;
            }

            _progress = (_milli > 0) ? (now - _startMs) / _milli : 1.0;
            if (_progress < 0)
                return;

            if (_progress >= 1.0)
            {
                if (_parentScreen != null)
                    _parentScreen.RemoveDispNode(dispNode);
                else if (dispNode.Parent != null)
                    dispNode.Parent.RemoveChild(dispNode);
                Finish();
                return;
            }

            double f = _progress * _progress;
            dispNode.IsVisible = true;
            dispNode.ScreenPos = new Point((int)Math.Round(_ptStart.X + (_ptEnd.X - _ptStart.X) * f),
                (int)Math.Round(_ptStart.Y + (_ptEnd.Y - _ptStart.Y) * f));
        }
    }

    /// <summary>
    /// A message shown centred on ptStart over a background for milliseconds (after delayMS),
    /// fading out during its second half.
    /// </summary>
    public class SelfDeletingTextFadeEffect : SelfDeletingEffect
    {
        public SelfDeletingTextFadeEffect(string text, SpriteFont font, Color color, Texture2D background,
            Point ptStart, int milliseconds, int delayMS)
        {
            _milli = milliseconds;
            dispNode.Font = font;
            Vector2 size = font.MeasureString(text);
            Rectangle rect = new Rectangle(ptStart.X - (int)size.X, ptStart.Y - (int)(size.Y / 2),
                (int)size.X * 2, (int)size.Y);
            InitDispNode(text, background, rect, rect.Location, delayMS);
            TextColor = color;
            dispNode.PictureColor = Color.White;
        }

        public override void Apply(GameTime gameTime)
        {
            base.Apply(gameTime);
            if (!IsComplete && _progress >= 0.5)
            {
                byte alpha = (byte)(255 * Math.Max(0.0, 1.0 - _progress) * 2);
                dispNode.Alpha = alpha;
                dispNode.PictureColor = new Color((byte)255, (byte)255, (byte)255, alpha);
            }
        }
    }
}
