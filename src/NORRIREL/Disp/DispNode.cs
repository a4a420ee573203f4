/*
 * A tree of display nodes, each of which draws an optional sprite or picture, an optional text
 * string and an optional stencil overlay inside its rectangle, then its children. Positions are
 * relative: DispRect is an offset from the parent's ScreenRect. UpdateRects turns it into an
 * absolute ScreenRect, recurses into the children, grows SubtreeRect to enclose them and then
 * re-lays out the text. Draw is called once per z-order value and paints only the nodes whose
 * ZOrder matches. HitTest walks children last to first so the topmost one wins, and RootState,
 * ZOrder and IgnoreHitTest are pushed down the tree when set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using NORRIREL.Engine;

namespace NORRIREL.Disp
{
	public class DispNode
	{
        public bool _IsFloatingEffect;
		/// <summary>
		/// Maintained by AddChild and RemoveChild; UpdateRects reads its ScreenRect to place this
		/// node.
		/// </summary>
		protected DispNode _parent;
		/// <summary>
		/// Order matters: children are drawn first to last and hit-tested last to first, so the
		/// last added child is both on top and checked first.
		/// </summary>
		public LinkedList<DispNode> children;
		public bool        DontScalePicture;
        /// <summary>
        /// Set together with PictureSrcRect only through ClipSrcRect.
        /// </summary>
        protected bool     SrcRectIsClipped;
        protected Rectangle PictureSrcRect;
        protected bool     _bRotatePicture;
        protected float    _PictureRotation;

        
        /// <summary>
        /// Once PictureColor is assigned, the picture stops following the text color; nothing shown
        /// clears this flag.
        /// </summary>
        protected bool     _separatePictureColorSet;
        protected Color    _pictureColor;

        public bool        _justbreaking;
        protected bool     _ignoreHT;
        public string      _name;

        public int PictureSpritePhase = 0;

            protected PictureSprite _pictureSprite = null;
            protected Texture2D _picture;
            public StencilOverlay StenciledOverlay = null;

            protected string    _text;
            protected Alignment _textAlign;
            protected bool      _verticalText;
            protected SpriteFont _font;
            protected Color      _textColor;
            /// <summary>
            /// Applied to the text color by TextColor and Alpha, and to the picture only while
            /// PictureColor falls back to the text color.
            /// </summary>
            protected byte   _alpha;
            /// <summary>
            /// Relative to the parent; _screenRect is its absolute form, and _subtreeRect is the
            /// union of _screenRect with every descendant's subtree.
            /// </summary>
            protected Rectangle _dispRect;
            protected Rectangle _screenRect;
            protected Rectangle _subtreeRect;
        protected Engine.State _rootState;
        protected uint _zOrder;
        public bool IsVisible;
        /// <summary>
        /// Position, origin and scale produced by MeasureText and consumed by Draw's DrawString
        /// call.
        /// </summary>
        protected Vector2 _fontPos;
        protected Vector2 _fontOrg;
        protected float _textScale;

        public enum Alignment{Left,Right,Center}

        /// <summary>
        /// Text is not drawn until both Text and Font are set, since Draw and MeasureText check
        /// both for null.
        /// </summary>
        public DispNode()
        {
            children = new LinkedList<DispNode>();
            _alpha = 255;
            _textAlign = Alignment.Center;
            IsVisible = true;
            ZOrder = 0;
            DontScalePicture = false;
            _PictureRotation = 0.0f;
            _bRotatePicture = false;
            StenciledOverlay = null;
            _separatePictureColorSet = false;
            _pictureSprite = null;
            PictureSpritePhase = 0;
            _IsFloatingEffect = false;
        }

        public DispNode Parent { get { return(_parent); } set { _parent = value; } }

		/// <summary>
		/// Null and self are ignored, and a child already in this list is not added again. A child
		/// owned by another node is removed from it first, which makes that node run UpdateRects.
		/// The new child takes this node's RootState but keeps its own ZOrder.
		/// </summary>
		public void AddChild(DispNode child)
        {
            if (child != null && child != this)
            {
                LinkedListNode<DispNode> node = children.Find(child);
                if(node == null)
                {
                    if (child.Parent != null)
                        child.Parent.RemoveChild(child);
                    child.Parent = this;
                    child.RootState = this._rootState;
                    children.AddLast(child);
                }
            }
            UpdateRects();
        }
        /// <summary>
        /// Parent is cleared only if the child was actually in this list. The removed child keeps
        /// its old ScreenRect until its own rects are updated.
        /// </summary>
        public void RemoveChild(DispNode child)
        {
            if(child != null)
               if (children.Remove(child))
                   child.Parent = null;
            UpdateRects();
        }
        /// <summary>
        /// Runs top-down: this node's ScreenRect is computed before the children's, because each
        /// child reads it. Example: parent ScreenRect at (100,50) and DispRect (10,20,30,40) give
        /// ScreenRect (110,70,30,40). A child whose subtree reaches right 150 widens SubtreeRect to
        /// that edge.
        /// </summary>
        public virtual void UpdateRects()
        {
            if (_parent != null)
            {
                 _screenRect.X = _parent.ScreenRect.Left + DispRect.Left;
                _screenRect.Y = _parent.ScreenRect.Top + DispRect.Top;
            }
            else
            {
                _screenRect.X = DispRect.Left;
                _screenRect.Y = DispRect.Top;
            }

            _screenRect.Width = DispRect.Width;
            _screenRect.Height = DispRect.Height;

            // SubtreeRect starts from the node's own screen rect, so it is never smaller than it.
            int left = _screenRect.Left;
            int top = _screenRect.Top;
            int right = _screenRect.Right;
            int bottom = _screenRect.Bottom;
            foreach(DispNode child in children)
            {
                child.UpdateRects();
                Rectangle rect = child.SubtreeRect;

                if (rect.Left < left) left = rect.Left;
                if (rect.Top < top) top = rect.Top;
                if (rect.Right > right) right = rect.Right;
                if (rect.Bottom > bottom) bottom = rect.Bottom;
            }

            _subtreeRect.X = left;
            _subtreeRect.Y = top;
            _subtreeRect.Width = right-left;
            _subtreeRect.Height = bottom-top;

            MeasureText();

        }


        /// <summary>
        /// Returns the unscaled measured size, or (0,0) when text or font is missing or measuring
        /// throws.
        /// </summary>
        public Vector2 GetFontSize()
        {
            Vector2 fontSize = new Vector2(0, 0);
            try
            {
            if(_text != null && _font != null)
            {
                fontSize = _font.MeasureString(_text);
            }
            }
            catch (System.Exception)
            {
            }
            return fontSize;
        }
        /// <summary>
        /// Vertical text is centered on ScreenRect at scale 1. It is shifted left by half the
        /// measured height and down by half the width, because Draw rotates it. Horizontal text
        /// shrinks to fit but never grows. Example: a 100x20 rect and a 200x16 string give xScale
        /// 0.5 and yScale 1.25, so the scale is 0.5.
        /// </summary>
        protected virtual void MeasureText()
        {
            try
            {
            if(_text != null && _font != null)
            {
                Vector2 fontSize = _font.MeasureString(_text);

                if (_verticalText)
                {
                    Vector2 screenCenter = new Vector2(_screenRect.Left + (_screenRect.Width / 2),
                        _screenRect.Top + (_screenRect.Height / 2));
                    Vector2 textCenter = new Vector2(screenCenter.X - (fontSize.Y / 2),
                        screenCenter.Y + (fontSize.X / 2));

                    _fontPos.X = textCenter.X;
                    _fontPos.Y = textCenter.Y;

                    _fontOrg.X = 0;
                    _fontOrg.Y = 0;

                    _textScale = 1.0f;
                }
                else
                {
                    float xScale = (float)_screenRect.Width / (float)fontSize.X;
                    float yScale = (float)_screenRect.Height/ (float)fontSize.Y;

                    if (xScale < 1.0f || yScale < 1.0f)
                    {
                        if (xScale < yScale)
                            _textScale = xScale;
                        else _textScale = yScale;
                    }
                    else _textScale = 1.0f;

                    // Vertically centered by placing the origin at half the text height; the
                    // position sits 2 pixels below the rect's middle.
                    _fontPos.Y = _screenRect.Top + (_screenRect.Height / 2) + 2;
                    _fontOrg.Y = fontSize.Y / 2;

                    switch(_textAlign)
                    {
                        case Alignment.Center:
                            _fontPos.X = _screenRect.Left + (_screenRect.Width / 2);
                            _fontOrg.X = fontSize.X / 2;
                            break;
                        case Alignment.Left:
                            _fontPos.X = _screenRect.Left;
                            _fontOrg.X = 0;
                            break;
                        case Alignment.Right:
                            _fontPos.X = _screenRect.Right - fontSize.X;
                            _fontOrg.X = 0;
                            break;
                    }
                }
            }
            }
            catch (System.Exception)
            {
                // Any measuring failure leaves the text at the screen origin, unscaled.
                _fontPos.X = 0;
                _fontPos.Y = 0;
                _fontOrg.X = 0;
                _fontOrg.Y = 0;
                _textScale = 1.0f;
            }
        }

        /// <summary>
        /// Used by Draw only when there is no sprite, no rotation and DontScalePicture is false.
        /// </summary>
        public void ClipSrcRect(bool bClip, Rectangle srcRect)
        {
            SrcRectIsClipped = bClip;
            PictureSrcRect = srcRect;

        }

        /// <summary>
        /// Draw tests _PictureRotation itself; the flag only mirrors whether the value is nonzero.
        /// </summary>
        public float PictureRotation
        {
            get { return this._PictureRotation; }
            set 
            { 
                this._PictureRotation = value;
                if (this._PictureRotation == 0.0f)
                {
                    this._bRotatePicture = false;
                }
                else
                {
                    this._bRotatePicture = true;
                }
            }
        }

        /// <summary>
        /// Until assigned, returns the text color, including its Alpha.
        /// </summary>
        public virtual Color PictureColor
        {
            get 
            {
                if (_separatePictureColorSet)
                {
                    return this._pictureColor;
                }
                else return _textColor;
            }
            set
            {
                _separatePictureColorSet = true;
                this._pictureColor = value;
            }
        }

        /// <summary>
        /// Only nodes whose ZOrder equals zOrder paint themselves, but the children are always
        /// visited, so one pass per z value covers the tree. An invisible node hides its whole
        /// subtree. An exception stops only this node's own painting, because DrawChildren runs
        /// outside the try.
        /// </summary>
        public virtual void Draw(SpriteBatch spriteBatch,uint zOrder)
        {
            if(IsVisible )
            {
                if(zOrder == _zOrder)
                {
                    try
                    {
                        Color textColor = TextColor;
                        // Picture precedence: sprite, then rotated texture, then unscaled, then
                        // clipped source, then stretched to ScreenRect.
                        if (_pictureSprite != null)
                        {
                            _pictureSprite.Draw(spriteBatch, PictureSpritePhase, this._screenRect, PictureColor);

                    
                        }
                        else if (_picture != null)
                    {
                        // Rotates about the center of DispRect's size, placed at ScreenRect's
                        // center, unscaled.
                        if (_PictureRotation != 0)
                        {
                            Vector2 spriteCenter = new Vector2(
                                _dispRect.Width / 2f,
                                _dispRect.Height / 2f);

                            Vector2 vLoc = new Vector2(
                                _screenRect.Left + spriteCenter.X,
                                _screenRect.Top + spriteCenter.Y);

                            // THIS IS HOW TO SPIN A PICTURE
                            spriteBatch.Draw(_picture, vLoc, null, PictureColor, this._PictureRotation, spriteCenter, 1.0f, SpriteEffects.None, 0.5f);
                        }
                        else if (DontScalePicture)
                        {
                            // Copies the texture's top-left region of DispRect's size at 1:1, so
                            // there is no stretching.
                            Rectangle rect = new Rectangle(0, 0,
                                _dispRect.Width,
                                _dispRect.Height);
                            spriteBatch.Draw(_picture, this._screenRect, rect, PictureColor);
                        }
                        else if (SrcRectIsClipped)
                        {
                            // Uses the clip's top-left as origin and one scale so the texture from
                            // that point fills ScreenRect on the larger axis. Example: a 200x100
                            // texture with origin (50,0) on a 300x100 rect gives max(300/150,
                            // 100/100) = 2.
                            Vector2 vLoc = new Vector2(this.PictureSrcRect.Left, this.PictureSrcRect.Top);
                            Vector2 vDestLoc = new Vector2(this._screenRect.Left, this._screenRect.Top);
                            float xScale = _picture.Width - vLoc.X;
                            float yScale = _picture.Height - vLoc.Y;
                            float scale = System.Math.Max(
                                _screenRect.Width / xScale,
                                _screenRect.Height / yScale);

                            spriteBatch.Draw(_picture, vDestLoc, null, PictureColor, 0.0f, vLoc, scale, SpriteEffects.None, 0.5f);
                        }
                        else spriteBatch.Draw(_picture, this._screenRect, PictureColor);
                    }

                        if(_text != null && _font != null)
                        {
                            float textRotation = 0.0f;
                            // Only vertical text is rotated; MeasureText's vertical offsets assume
                            // this rotation.
                            if(_verticalText) textRotation = (float)-1.57075;
                            spriteBatch.DrawString(_font, _text, this._fontPos, TextColor,
                                textRotation,this._fontOrg, this._textScale,
                                SpriteEffects.None,0.5f );
                        }
                        if (StenciledOverlay != null)
                        {
                            // The caller must have begun the batch. The overlay draws between End
                            // and a fresh Begin, and the batch is left begun in deferred,
                            // non-premultiplied mode.
                            spriteBatch.End();
                            StenciledOverlay.DrawStencil(spriteBatch);
                            spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.NonPremultiplied, null, spriteBatch.GraphicsDevice.RenderState.Current, null);
                        }
                    }
                    catch (System.Exception)
                    {
                    }   
                }

                DrawChildren(spriteBatch, zOrder);
            }
        }

        /// <summary>
        /// Children are drawn in list order, so later children are painted over earlier ones within
        /// the same z pass.
        /// </summary>
        protected virtual void DrawChildren(SpriteBatch spriteBatch, uint zOrder)
        {
            foreach(DispNode child in children)
            {
                child.Draw(spriteBatch, zOrder);
            }
        }

        /// <summary>
        /// Setting the value overwrites it on every descendant.
        /// </summary>
        public bool IgnoreHitTest { get { return _ignoreHT; } set { _ignoreHT = value;
                                            foreach(DispNode child in children)
                                            {
                                                child.IgnoreHitTest = _ignoreHT;
                                    }} }
        /// <summary>
        /// SubtreeRect prunes the search first. Children are tried last to first and deepest first,
        /// and the node returns itself only when the point is inside its own ScreenRect. ignoreNode
        /// excludes that node and its entire subtree, and an ignoring node hides its children too.
        /// </summary>
        public virtual DispNode HitTest(Point pt, DispNode ignoreNode)
        {
            if (_ignoreHT) return null;
            if(IsVisible && ignoreNode != this)
            {
                if(_subtreeRect.Contains(pt))
                {
                    DispNode hitNode = null;
                    for(LinkedListNode<DispNode> childNode = children.Last; childNode != null; childNode = childNode.Previous) //every child
                    {
                        if (childNode.Value != null)
                            hitNode = childNode.Value.HitTest(pt, ignoreNode);
                        {
                            if(hitNode != null)
                            {
                                return hitNode;
                            }
                        }
                    }
                    if(_screenRect.Contains(pt)) return this;

                    else
                        return null;
                }
                else
                    return null;
            }
            else
                return null;
        }
    

        /// <summary>
        /// The default reports the input as not handled.
        /// </summary>
        public virtual bool HandleInput(GameTime gameTime, KeyboardState kbdState, Point mousePt,bool mouseLButtonDown, bool mouseRButtonDown, GamePadState gamepad1State)
        {
            return false;
        }

        public PictureSprite PictureSprite { get { return (_pictureSprite); } set { _pictureSprite = value; } }
        public Texture2D Picture { get { return(_picture); } set { _picture = value; } }
        /// <summary>
        /// Setting Text re-runs layout. VerticalText does not, so its change takes effect at the
        /// next Text, TextAlign, Font or rect update.
        /// </summary>
        public virtual string Text { 
            get { return(_text); } 
            set { _text = value; MeasureText();} }
        public Alignment TextAlign { get { return(_textAlign); } 
            set { _textAlign = value; MeasureText(); } }
        public bool VerticalText { get { return(_verticalText); } set { _verticalText = value; } }
        public SpriteFont Font { get { return(_font); } set { _font = value; MeasureText(); } }
        /// <summary>
        /// The assigned alpha is discarded: Color(255,0,0,128) with Alpha 255 is stored as opaque
        /// red.
        /// </summary>
        public virtual Color TextColor { get { return(_textColor); } 
            set { _textColor = new Color(value.R,value.G,value.B,_alpha);  } }
        public byte Alpha { get { return(_alpha); } set { _alpha = value; _textColor = new Color(_textColor.R,_textColor.G,_textColor.B,_alpha); } }
        public Rectangle DispRect
        {
            get { return(_dispRect); }
            set { _dispRect = value; UpdateRects(); }
        }
        /// <summary>
        /// Moves the node by the difference from its current screen position. Example: ScreenRect X
        /// 110 with DispRect X 10, set to 150, makes DispRect X 50.
        /// </summary>
        public Point ScreenPos
        {
            get
            {
                return new Point(_screenRect.X,_screenRect.Y);
            }
            set 
            { 
                _dispRect.X = _dispRect.X + (value.X - _screenRect.X);
                _dispRect.Y = _dispRect.Y + (value.Y - _screenRect.Y);
                UpdateRects();
            }
        }

        public Rectangle ScreenRect
        {
            get { return(_screenRect); }
        }
        public Rectangle SubtreeRect
        {
            get { return(_subtreeRect); }
        }
        /// <summary>
        /// Propagates recursively, replacing every descendant's value.
        /// </summary>
        public Engine.State RootState
        {
            get { return (_rootState); }
            set 
            { 
                _rootState = value;
                foreach(DispNode child in children)
                {
                    child.RootState = _rootState;
                }
            }
        }
        /// <summary>
        /// Overwrites the value on every descendant, so a child that needs a different z must be
        /// set after its parent.
        /// </summary>
        public uint ZOrder
        {
            get { return (_zOrder); }
            set 
            { 
                _zOrder = value;
                foreach(DispNode child in children)
                {
                    child.ZOrder = _zOrder;
                }
            }
        }
    }
}
