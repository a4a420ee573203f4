using NORRIREL.Elements;
using NORRIREL.Disp;

using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace NORRIREL.Engine
{
    /// <summary>
    /// The TFButton is the button used to implement display of a TF
    /// </summary>
    public class TFButton : DispButton
    {
        /// <summary>
        /// Override of the NOT-SELECTED background image; we don't use SelectedImage/Picture, because we just want a
        /// plain image, not a bunch of alpha'ed ones.
        /// </summary>
        protected Texture2D _BackgroundImageForNotSelected;
        /// <summary>
        /// Override of the SELECTED background image; if not loaded, the picture is left as it is
        /// </summary>
        protected Texture2D _BackgroundImageForSelected;

        /// <summary>
        /// When set, the speed line shows reaction days instead of knots and a pending reaction
        /// move turns the mission text orange.
        /// </summary>
        public bool bHighlightReactionMoves = false;

        /// <summary>
        /// This is used only when SetShipDisplays is given sides.None.
        /// </summary>
        public sides _side;

        /// <summary>
        /// The element displayed by this button
        /// </summary>
        public ShipGroup _tf;

        #region SubElements

        /// <summary>
        /// Fonts used by the child displays
        /// </summary>
        private SpriteFont LargeFont;
        private SpriteFont SmallFont;

        /// <summary>
        /// Display the TF name in this
        /// </summary>
        private DispNode _name;
        /// <summary>
        /// Display the TF mission in this
        /// </summary>
        private DispNode _mission;
        /// <summary>
        /// How many CV in the TF
        /// </summary>
        private DispNode _cv;
        /// <summary>
        /// How many BB in the TF
        /// </summary>
        private DispNode _bb;
        /// <summary>
        /// How many CA in the TF
        /// </summary>
        private DispNode _ca;
        /// <summary>
        /// How many TT in the TF
        /// </summary>
        private DispNode _lst;
        /// <summary>
        /// Display of MaxSpeed in this
        /// </summary>
        private DispNode _speed;
        /// <summary>
        /// Display that this TF is a convoy
        /// </summary>
        private DispNode _convoy;

        #endregion

        private WPP theApp;

        /// <summary>
        /// Ctor
        /// </summary>
        /// <param name="app"></param>
        public TFButton(WPP app)
        {
            // The button stays hidden until a non-null TF is assigned.
            IsVisible = false;
            theApp = app;

            #region Load fonts
            LargeFont = theApp.MenuFont;
            SmallFont = theApp.NormalFont;
            #endregion


            _BackgroundImageForNotSelected = theApp.GameContent.Load<Texture2D>("Content\\Backgrounds\\TFBackground");
            // The not-selected image starts as the Picture. While _BackgroundImageForSelected is
            // null, SetSelectedStateVisuals never swaps the Picture.
            Picture = _BackgroundImageForNotSelected;
            _BackgroundImageForSelected = null;

            // No children exist yet, so this only sets the button's own color. Each child gets
            // _normalColor explicitly below.
            TextColor = Color.White;
            _selectedColor = Color.White;
            _highlightColor = Color.Yellow;
            _normalColor = Color.GhostWhite;
            _disabledColor = Color.Gray;

            #region Child displays

            _speed = new DispNode();
            _speed.TextColor = _normalColor;
            _speed.Alpha = 92;
            // Speed shares this rectangle with the convoy label. One is right-aligned and the
            // other left-aligned, so both fit on the same row.
            _speed.DispRect = new Rectangle(5, 25, 185, 30);
            _speed.Font = SmallFont;
            _speed.TextAlign = DispNode.Alignment.Right;
            AddChild(_speed);

            _convoy = new DispNode();
            _convoy.TextColor = _normalColor;
            _convoy.Alpha = 92;
            _convoy.DispRect = new Rectangle(5, 25, 185, 30);
            _convoy.Font = SmallFont;
            _convoy.TextAlign = DispNode.Alignment.Left;
            _convoy.Text = "Convoy";
            _convoy.IsVisible = false;
            AddChild(_convoy);

            _name = new DispNode();
            _name.TextColor = _normalColor;
            // The name takes the top 45 px and the mission the 30 px below it.
            _name.DispRect = new Rectangle(5, 0, 185, 45);
            _name.Font = LargeFont;
            _name.TextAlign = DispNode.Alignment.Left;
            AddChild(_name);

            _mission = new DispNode();
            _mission.TextColor = _normalColor;
            _mission.DispRect = new Rectangle(5, 45, 190, 30);
            _mission.Font = SmallFont;
            _mission.TextAlign = DispNode.Alignment.Left;
            AddChild(_mission);

            _cv = new DispNode();
            _cv.TextColor = _normalColor;
            _cv.PictureColor = Color.White;
            // The four type counts form a column at x=200 in 17 px rows starting at y=2, 19, 36
            // and 53.
            _cv.DispRect = new Rectangle(200, 2, 45, 17);
            _cv.Font = SmallFont;
            _cv.TextAlign = DispNode.Alignment.Center;
            AddChild(_cv);

            _bb = new DispNode();
            _bb.TextColor = _normalColor;
            _bb.PictureColor = Color.White;
            _bb.DispRect = new Rectangle(200, 19, 45, 17);
            _bb.Font = SmallFont;
            _bb.TextAlign = DispNode.Alignment.Center;
            AddChild(_bb);

            _ca = new DispNode();
            _ca.TextColor = _normalColor;
            _ca.PictureColor = Color.White;
            _ca.DispRect = new Rectangle(200, 36, 45, 17);
            _ca.Font = SmallFont;
            _ca.TextAlign = DispNode.Alignment.Center;
            AddChild(_ca);

            _lst = new DispNode();
            _lst.TextColor = _normalColor;
            _lst.PictureColor = Color.White;
            _lst.DispRect = new Rectangle(200, 53, 45, 17);
            _lst.Font = SmallFont;
            _lst.TextAlign = DispNode.Alignment.Center;
            AddChild(_lst);

            #endregion

        }

        /// <summary>
        /// Having the selection highlight be a BORDER doesn't look good on these buttons, so we make the normal image
        /// TFBackground without any borders, and then specify in the calling control (e.g., TFListPanel) that we want to
        /// use a different background when the button is selected -- this lets us use .jpeg with decent color instead of
        /// .png with white backgrounds &c.
        /// </summary>
        public void UseDifferentBackgroundForSelected()
        {
            _BackgroundImageForSelected = theApp.GameContent.Load<Texture2D>("Content\\Backgrounds\\ButtonBackBlue");
        }

        /// <summary>
        /// Provide direct access for the Picture we use as the background for the selected state
        /// </summary>
        public Texture2D BackgroundImageForSelected
        {
            get { return this._BackgroundImageForSelected; }
            set { this._BackgroundImageForSelected = value; }
        }

        /// <summary>
        /// If a selected background is loaded, swap the picture between the selected and not-selected backgrounds
        /// </summary>
        public override void SetSelectedStateVisuals()
        {
            base.SetSelectedStateVisuals();
            if (_BackgroundImageForSelected != null)
            {
                if (Selected)
                    Picture = BackgroundImageForSelected;
                else
                    Picture = _BackgroundImageForNotSelected;
            }
        }

        /// <summary>
        /// Override HitTest to use the screenrect rather than the Display rect for this node
        /// </summary>
        /// <param name="pt"></param>
        /// <param name="ignoreNode"></param>
        /// <returns></returns>
        public override DispNode HitTest(Point pt, DispNode ignoreNode)
        {
            // Hits use the whole screen rectangle and ignore children, so a click on any child
            // selects the button itself. A hidden or ignored button never hits.
            if (IsVisible && (ignoreNode != this) && _screenRect.Contains(pt))
                return this;
            return null;
        }

        /// <summary>
        /// The order of precedence is: orange for a pending reaction move while highlighting, then
        /// dark gray if the player gave no mission this turn, then white. With no TF the color is
        /// white.
        /// </summary>
        Color MissionTextColor()
        {
            if (_tf != null)
            {
                if ((bHighlightReactionMoves) && (_tf.ReactionDestination != null))
                {
                    return Color.DarkOrange;
                }

                if (_tf._playerAssignedMissionThisTurn == false)
                {
                    return Color.DarkGray;
                }
            }
            return Color.White;
        }

        /// <summary>
        /// Mission text as supplied by the TF
        /// </summary>
        /// <returns></returns>
        private string MissionText()
        {
            // _tf must be non-null here and in the count helpers below; RefreshDisplay only calls
            // them in that case.
            return (_tf.MissionText(false));
        }

        private string CVText()
        {
            return _tf.NumCarriers.ToString();
        }

        private string BBText()
        {
            return _tf.NumBB.ToString();
        }
        private string CAText()
        {
            return _tf.NumCA.ToString();
        }
        private string LSTText()
        {
            return _tf.NumLST.ToString();
        }

        /// <summary>
        /// TF display for HEX side holding the TF.
        /// </summary>
        protected void SetShipDisplays(sides side)
        {
            // Any side other than Allies gets the Japanese icons, including None when _side is
            // also None.
            if (side == sides.None)
                side = _side;

            if (side == sides.Allies)
            {
                // SHIP ICONS WITH U.S. INSIGNIA

                if (_cv != null)
                {
                    _cv.Picture = theApp.Content.Load<Texture2D>("Content\\Graphics\\USNCV");
                }
                if (_bb != null)
                {
                    _bb.Picture = theApp.Content.Load<Texture2D>("Content\\Graphics\\USNBB");
                }
                if (_ca != null)
                {
                    _ca.Picture = theApp.Content.Load<Texture2D>("Content\\Graphics\\USNCA");
                }
                if (_lst != null)
                {
                    _lst.Picture = theApp.Content.Load<Texture2D>("Content\\Graphics\\USNTT");
                }
            }
            else
            {
                // SHIP ICONS WITH JAPANESE INSIGNIA

                if (_cv != null)
                {
                    _cv.Picture = theApp.Content.Load<Texture2D>("Content\\Graphics\\IJNCV");
                }
                if (_bb != null)
                {
                    _bb.Picture = theApp.Content.Load<Texture2D>("Content\\Graphics\\IJNBB");
                }
                if (_ca != null)
                {
                    _ca.Picture = theApp.Content.Load<Texture2D>("Content\\Graphics\\IJNCA");
                }
                if (_lst != null)
                {
                    _lst.Picture = theApp.Content.Load<Texture2D>("Content\\Graphics\\IJNTT");
                }
            }
        }

        protected string SpeedDisplay(TaskForce tfAsTF)
        {
            if (bHighlightReactionMoves)
            {
                uint nReactionDays = tfAsTF.ReactionDays;

                string retVal = "";
                // Zero or one day both show "1 day". Three days shows "3 days". Without
                // highlighting the text is, for example, "25kn".
                if (nReactionDays > 1)
                {
                    retVal += nReactionDays.ToString() + " days";
                }
                else
                {
                    retVal += "1 day";
                }

                return retVal;
            }

            return (tfAsTF.MaxSpeed().ToString() + "kn");
        }

        public void RefreshDisplay()
        {
            if (_tf != null)
            {
                IsVisible = true;

                #region Fill in text

                if (_speed != null)
                {
                    TaskForce tfAsTF = _tf as TaskForce;
                    // Speed is shown only for a TaskForce with at least one ship and is hidden for
                    // any other ShipGroup.
                    if ((tfAsTF != null) && (tfAsTF.NumShips > 0))
                    {
                        _speed.IsVisible = true;
                        _speed.Text = SpeedDisplay(tfAsTF);
                    }
                    else
                        _speed.IsVisible = false;
                }
                if (_name != null)
                    _name.Text = _tf.name;

                if (_mission != null)
                {
                    // When missions for this side are hidden, the text is cleared so a previous
                    // TF's mission doesn't linger.
                    if (theApp.ShowMissionsForSide(TF.side))
                    {
                        _mission.Text = MissionText();
                        _mission.TextColor = MissionTextColor();
                    }

                    else
                        _mission.Text = "";
                }
                if (_cv != null)
                    _cv.Text = CVText();
                if (_bb != null)
                    _bb.Text = BBText();
                if (_ca != null)
                    _ca.Text = CAText();
                if (_lst != null)
                    _lst.Text = LSTText();

                if (_convoy != null)
                    _convoy.IsVisible = _tf.NumAK > 0;

                #endregion

                #region Ship icons for the side

                // Icons follow the TF's side. _side only applies when that side is None.
                SetShipDisplays(TF.side);
                #endregion
            }
            else
            {
                IsVisible = false;
            }
        }

        /// <summary>
        /// The TF to display
        /// </summary>
        public ShipGroup TF
        {
            get { return _tf; }
            set
            {
                // Assigning a TF also makes it the subject element and redraws at once. Assigning
                // null hides the button.
                _tf = value;
                SubjectElement = _tf;
                RefreshDisplay();
            }
        }

        /// <summary>
        /// Override of TextColor propagates to all children without altering OUR alpha
        /// </summary>
        public override Color TextColor
        {
            get
            {
                return this._textColor;
            }
            set
            {
                // The button's own color always stays White. Only the children take the new value.
                _textColor = Color.White;
                // Now alter all children
                foreach (DispNode child in children)
                {
                    if (child != this._mission)
                    {
                        child.TextColor = value;
                    }
                    else
                    {
                        // Special case for mission display node: when highlighting use the highlight color, else the mission color
                        if (value == HighlightColor)
                        {
                            child.TextColor = value;
                        }
                        else
                        {
                            child.TextColor = MissionTextColor();
                        }
                    }
                }
            }
        }
    }
}
