/*
 * Builds and maintains the strategic map screen for the current GameNode. The first Initialize
 * creates the background, the overlay node, five layers and the status bar. BuildMap then creates
 * display nodes for every location and one shared line for each connected pair. LayoutMap scales
 * the 1024x768 map coordinates into the centred map rectangle and rebuilds the stencil-based
 * Japanese control overlay. Each Update rebuilds that overlay when GameNode's control sequence
 * number changes, advances the execute countdown and refreshes the status bar, and Draw writes the
 * stencil before the base draw. Assigning a different gameNode discards the built map and overlay.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using NORRIREL.Disp;
using NORRIREL.Elements;
using NORRIREL.AI.AStar;

namespace NORRIREL.Engine
{
    //####################################################
    #region MapBoard class *******************************************
    /// <summary>
    /// the main map of the Pacific: bases, task forces, routes, control overlay, and
    /// the status bar from which the player gives orders, executes a turn and opens reports
    /// </summary>
    public partial class MapBoard : State
    {
        #region *** Class Variables ***
        /// <summary>
        /// Assign through the gameNode property so the map and overlay are rebuilt; writing the
        /// field directly skips that reset.
        /// </summary>
        protected GameNode _gameNode;
        /// <summary>
        /// Set once, at the end of OnFirstInitialize. Until then the gameNode setter and Resize
        /// build and lay out nothing.
        /// </summary>
        protected bool _bInitialized;
        /// <summary>
        /// False after a game change. Refresh and OnSubsequentInitialize then call BuildMap instead
        /// of only updating nodes.
        /// </summary>
        protected bool _bMapBuilt;
        /// <summary>
        /// Screen rect used by the last LayoutMap. When the current rect differs, Resize and
        /// OnSubsequentInitialize lay the map out again.
        /// </summary>
        protected Rectangle _lastScreenRect;
        //***************************************
        //map layers (children of _mapBack, in draw order)
        protected DispNode _mapBack;
        /// <summary>
        /// Spans the whole map area and carries the StencilOverlay. It is the first child of
        /// _mapBack, so it comes before every layer, and it ignores hit tests.
        /// </summary>
        protected DispNode _overlayNode;
        protected DispNode _routeLayer;
        protected DispNode _targetLayer;
        protected DispNode _baseLayer;
        protected DispNode _hitLayer;
        protected DispNode _shipLayer;
        /// <summary>
        /// Keyed by RouteKey, so the two directions of a connection share one line.
        /// </summary>
        protected Dictionary<string, LineDraw> _routeLines = new Dictionary<string, LineDraw>();
        /// <summary>
        /// One hit button per location, sized in PositionLocationNodes to cover the flag and the
        /// name label.
        /// </summary>
        protected Dictionary<Location, DropTarget> _baseButtons = new Dictionary<Location, DropTarget>();
        protected StencilOverlay _controlOverlay;
        /// <summary>
        /// GameNode's IJNControlVectorSequenceNum when the overlay was last built;
        /// CheckControlOverlay rebuilds the overlay on any mismatch.
        /// </summary>
        protected uint _overlaySequence;
        //status bar
        protected DispNode _barBack;
        protected DispButton _menuButton;
        protected DispButton _reportsButton;
        protected DispButton _routesButton;
        protected DispButton _executeButton;
        protected DispNode _dateDisplay;
        protected DispButton _oilIcon;
        protected DispButton _seaLanesIcon;
        protected DispButton _b29Icon;
        protected DispNode _oilText;
        protected DispNode _seaLanesText;
        protected DispNode _b29Text;
        protected DispNode _NetStatus;
        protected DispNode _promptDisplay;
        protected DispNode _reportsBack;
        //textures
        protected Texture2D _mapTexture;
        protected Texture2D _barTexture;
        protected Texture2D _buttonBack;
        protected Texture2D _routeTexture;
        protected Texture2D _sizeBarTexture;
        protected Texture2D _anchorTexture;
        protected Texture2D _alliedFlag, _ijnFlag;
        protected Texture2D _alliedCTF, _alliedSTF, _ijnCTF, _ijnSTF, _alliedTT, _ijnTT;
        protected Texture2D _alliedTargetBack, _japaneseTargetBack;
        protected Texture2D _overlayTexture;
        protected PictureSprite _invasionAnim, _raidAnim, _patrolAnim, _patrolRequiredAnim, _patrolCompleteAnim;
        protected Location _hotLoc;

        protected const int BarHeight = 32;
        protected static readonly Color RouteColor = new Color(255, 255, 255, 110);
        #endregion
        //###########################################
        #region *** Class Constructors ***
        public MapBoard(WPP app) : base(app)
        {
            _bInitialized = false;
            _bMapBuilt = false;
        }
        #endregion
        //#################################
        #region *** Public Access Methods ***
        public GameNode gameNode
        {
            get { return _gameNode; }
            set
            {
                // Assigning the same node again does nothing. A new node drops the overlay and the
                // built flag, and the map is rebuilt at once only if the board is already
                // initialized; otherwise OnFirstInitialize builds it.
                if (_gameNode != value)
                {
                    _gameNode = value;
                    _bMapBuilt = false;
                    _overlaySequence = 0;
                    _controlOverlay = null;
                    if (_bInitialized)
                    {
                        BuildMap();
                    }
                }
            }
        }

        public PictureSprite PatrolRequiredAnim
        {
            get { return _patrolRequiredAnim; }
        }

        public PictureSprite PatrolRequiredMetAnim
        {
            get { return _patrolCompleteAnim; }
        }
        #endregion
        //####################################
        #region initialization and content
        public override void LoadGraphicsContent(bool loadAllContent)
        {
            base.LoadGraphicsContent(loadAllContent);
            LoadMapTextures();
        }

        protected void LoadMapTextures()
        {
            // Guarded on _mapTexture so that the calls from LoadGraphicsContent and
            // OnFirstInitialize load everything only once. If the map texture is set, every other
            // texture is assumed to be loaded as well.
            if (_mapTexture != null)
            {
                return;
            }
            _mapTexture = theApp.GameContent.Load<Texture2D>("Content\\Backgrounds\\PacificMap");
            _barTexture = theApp.GameContent.Load<Texture2D>("Content\\Backgrounds\\SolidBlue");
            _buttonBack = theApp.GameContent.Load<Texture2D>("Content\\Backgrounds\\NewButtonBack");
            _routeTexture = theApp.GameContent.Load<Texture2D>("Content\\Graphics\\RouteWhite");
            _sizeBarTexture = theApp.GameContent.Load<Texture2D>("Content\\Graphics\\SizeBar");
            _anchorTexture = theApp.GameContent.Load<Texture2D>("Content\\Graphics\\anchor");
            _alliedFlag = theApp.GetControlFlagTextureByNationality(nationality.MIXED);
            _ijnFlag = theApp.GetControlFlagTextureByNationality(nationality.IJN);
            _alliedCTF = theApp.GameContent.Load<Texture2D>("Content\\Graphics\\USNCV");
            _alliedSTF = theApp.GameContent.Load<Texture2D>("Content\\Graphics\\USNBB");
            _ijnCTF = theApp.GameContent.Load<Texture2D>("Content\\Graphics\\IJNCV");
            _ijnSTF = theApp.GameContent.Load<Texture2D>("Content\\Graphics\\IJNBB");
            _alliedTT = theApp.GameContent.Load<Texture2D>("Content\\Graphics\\USNTT");
            _ijnTT = theApp.GameContent.Load<Texture2D>("Content\\Graphics\\IJNTT");
            _alliedTargetBack = theApp.GameContent.Load<Texture2D>("Content\\Graphics\\AlliedTargetBack");
            _japaneseTargetBack = theApp.GameContent.Load<Texture2D>("Content\\Graphics\\JapaneseTargetBack");
            _overlayTexture = theApp.GameContent.Load<Texture2D>("Content\\Graphics\\ControlOverlay");
            _invasionAnim = CreateMapAnim("Content\\Graphics\\InvasionAnim");
            _raidAnim = CreateMapAnim("Content\\Graphics\\RaidAnim");
            _patrolAnim = CreateMapAnim("Content\\Graphics\\PatrolAnim");
            _patrolRequiredAnim = CreateMapAnim("Content\\Graphics\\PatrolRequiredAnim");
            _patrolCompleteAnim = CreateMapAnim("Content\\Graphics\\PatrolCompleteAnim");
        }

        // map target animations: strips of 32x32 frames, as many as the strip holds
        protected PictureSprite CreateMapAnim(string textureName)
        {
            Texture2D tex = theApp.GameContent.Load<Texture2D>(textureName);
            // The frame count is the strip width divided by 32, e.g. a 256-pixel strip gives 8
            // frames; a strip narrower than 32 pixels still gets 1 frame.
            PictureSprite sprite = new PictureSprite(tex, 32, 32, Math.Max(1, tex.Width / 32));
            sprite.FramesPerSecond = 8;
            sprite.Loop = true;
            sprite.Activate(this);
            return sprite;
        }

        public virtual void OnFirstInitialize()
        {
            base.Initialize();
            LoadMapTextures();
            _rootDispNode.DispRect = theApp.ScreenRect;
            // The root covers the full screen while the map covers only the centred map rect, so
            // the bar texture shows in the side margins.
            _rootDispNode.Picture = _barTexture;
            _rootDispNode.TextColor = Color.Black;

            _mapBack = new DispNode();
            _mapBack.Picture = _mapTexture;
            _mapBack.TextColor = Color.White;
            _mapBack._name = "map back";
            _rootDispNode.AddChild(_mapBack);

            // The overlay node is added before the layers, so it is first in _mapBack's draw
            // order, beneath routes, targets, bases and ships.
            _overlayNode = new DispNode();
            _overlayNode.IgnoreHitTest = true;
            _mapBack.AddChild(_overlayNode);
            _routeLayer = CreateLayer();
            _targetLayer = CreateLayer();
            _baseLayer = CreateLayer();
            _hitLayer = CreateLayer();
            _shipLayer = CreateLayer();

            CreateStatusBar();
            // Set before BuildMap. BuildMap returns early when no game node is set yet, and from
            // then on the gameNode setter builds the map itself.
            _bInitialized = true;
            BuildMap();
        }

        public virtual void OnSubsequentInitialize()
        {
            InitActiveKeys();
            if (!_bMapBuilt)
            {
                BuildMap();
            }
            else
            {
                // The map is laid out again only if the screen size changed while the board was
                // away; Refresh then brings flags, bars, the overlay and the status bar up to
                // date.
                if (_lastScreenRect != theApp.ScreenRect)
                {
                    LayoutMap();
                }
                Refresh();
            }
        }

        public override void Initialize()
        {
            if (!_bInitialized)
            {
                OnFirstInitialize();
            }
            else
            {
                OnSubsequentInitialize();
            }
        }

        public override void DeInitialize()
        {
            EndTFSelection();
            // Drops the hovered label so the base does not show its hot name on return.
            if (_hotLoc != null)
            {
                SetLocText(_hotLoc, false);
                _hotLoc = null;
            }
            base.DeInitialize();
        }

        protected DispNode CreateLayer()
        {
            // empty own rect: the layer never hides the layers below from hit tests
            DispNode layer = new DispNode();
            layer.DispRect = Rectangle.Empty;
            layer.TextColor = Color.White;
            _mapBack.AddChild(layer);
            return layer;
        }
        #endregion
        //####################################
        #region map building
        protected void BuildMap()
        {
            // Returns early before the first initialize or without a game. OnFirstInitialize or
            // the gameNode setter calls BuildMap again later.
            if (_mapBack == null || _gameNode == null)
            {
                return;
            }
            _hotLoc = null;
            // Every layer and lookup is emptied, so a rebuild for a new game keeps no nodes of the
            // old one. The overlay node is left alone here; LayoutMap replaces its overlay.
            _routeLayer.children.Clear();
            _targetLayer.children.Clear();
            _baseLayer.children.Clear();
            _hitLayer.children.Clear();
            _shipLayer.children.Clear();
            _routeLines.Clear();
            _baseButtons.Clear();

            LocationList locs = _gameNode.GetLocationList();
            if (locs != null)
            {
                foreach (Location loc in locs)
                {
                    CreateLocationNodes(loc);
                }
                foreach (Location loc in locs)
                {
                    foreach (Location.SeaRouteConnection sc in loc.ConnectedBases)
                    {
                        // The key is computed before the null check, which is allowed because
                        // RouteKey accepts a null second location. Connections listed on both ends
                        // map to the same key, so only the first one creates a line.
                        string key = RouteKey(loc, sc._locTo);
                        if (sc._locTo != null && !_routeLines.ContainsKey(key))
                        {
                            LineDraw line = new LineDraw();
                            line.Picture = _routeTexture;
                            line.TextColor = RouteColor;
                            line.IsVisible = _gameNode.ShowRouteLines;
                            line._name = key;
                            _routeLines.Add(key, line);
                            _routeLayer.AddChild(line);
                        }
                    }
                }
            }
            // Marked built before LayoutMap, because UpdateTaskForceIcons inside it returns early
            // while _bMapBuilt is false.
            _bMapBuilt = true;
            LayoutMap();
            // Highlights are reset after layout, once the route lines have their end points.
            ResetMissionHighlights();
        }

        protected string RouteKey(Location a, Location b)
        {
            // The names are ordered ordinally, so for names "A" and "B" both argument orders give
            // "A|B". Equal names fall to the second branch, and a null second location gives
            // "name|".
            if (b == null || string.CompareOrdinal(a.name, b.name) < 0)
            {
                return a.name + "|" + (b == null ? "" : b.name);
            }
            return b.name + "|" + a.name;
        }

        protected void CreateLocationNodes(Location loc)
        {
            // textures first: the node setters below update the display at once
            loc.IJNFlag = _ijnFlag;
            loc.AlliedFlag = _alliedFlag;
            loc.IJNCTF = _ijnCTF;
            loc.IJNSTF = _ijnSTF;
            loc.AlliedCTF = _alliedCTF;
            loc.AlliedSTF = _alliedSTF;
            loc.IJNTT = _ijnTT;
            loc.AlliedTT = _alliedTT;
            loc.AlliedBackground = _alliedTargetBack;
            loc.JapaneseBackground = _japaneseTargetBack;
            loc.InvasionAnim = _invasionAnim;
            loc.RaidAnim = _raidAnim;
            loc.PatrolAnim = _patrolAnim;
            loc.PatrolRequiredAnim = _patrolRequiredAnim;
            loc.PatrolCompleteAnim = _patrolCompleteAnim;

            // Both target nodes start hidden; UpdateTargetDisplays decides when they show.
            loc.MapTargetUndernode = CreateNode(_targetLayer, null, Color.White);
            loc.MapTargetUndernode.IsVisible = false;
            loc.MapTargetNode = CreateNode(_targetLayer, null, Color.White);
            loc.MapTargetNode.IsVisible = false;

            loc.BaseFlag = CreateNode(_baseLayer, null, Color.White);
            loc.MapTextNode = CreateNode(_baseLayer, null, Color.White);
            loc.MapSizeUnderNode = CreateNode(_baseLayer, _sizeBarTexture, Color.Gray);
            loc.MapSizeUnderNode.Alpha = 190;
            loc.MapSizeUnderNode.TextColor = Color.Gray;
            loc.MapSizeOldNode = CreateNode(_baseLayer, _routeTexture, Color.White);
            loc.MapSizeOldNode.Alpha = 240;
            loc.MapSizeNode = CreateNode(_baseLayer, _routeTexture, Color.White);
            loc.MapSizeNode.Alpha = 240;

            // The hit button lives on its own layer so that its rect, the union of flag and label,
            // can be clicked anywhere.
            DropTarget baseButton = CreateBaseButton(loc);
            baseButton._name = loc.name;
            _hitLayer.AddChild(baseButton);
            _baseButtons[loc] = baseButton;

            DispNode anchor = CreateNode(_shipLayer, _anchorTexture, Color.White);
            anchor.IsVisible = false;
            loc.AnchorIcon = anchor;
            DispNode lst = CreateNode(_shipLayer, _alliedTT, Color.White);
            lst.IsVisible = false;
            loc.LSTDisplay = lst;
            // A second button on the ship layer. It sends the same SelectBase and HoverBase
            // commands with the location as subject, but highlights in yellow and orange.
            DropTarget tfDisplay = CreateBaseButton(loc);
            tfDisplay.HighlightColor = Color.Yellow;
            tfDisplay.SelectedColor = Color.Orange;
            _shipLayer.AddChild(tfDisplay);
            loc.TFDisplay = tfDisplay;
        }

        protected DispNode CreateNode(DispNode parent, Texture2D picture, Color color)
        {
            DispNode node = new DispNode();
            node.Picture = picture;
            node.TextColor = color;
            parent.AddChild(node);
            return node;
        }

        protected DropTarget CreateBaseButton(Location loc)
        {
            DropTarget b = new DropTarget();
            b.TextColor = Color.White;
            b.NormalColor = Color.White;
            b.HighlightColor = Color.White;
            b.SelectedColor = Color.White;
            b.DisabledColor = Color.White;
            b.cmdID = WPP.CommandID.SelectBase;
            b.hoverCmdID = WPP.CommandID.HoverBase;
            b.cmdTarget = this;
            // Commands from this button carry the Location as subject, which HandleHoverBase casts
            // back.
            b.SubjectElement = loc;
            return b;
        }

        // name label from the base's name texture; the hot version while hovered or flashed
        protected void SetLocText(Location loc, bool bHot)
        {
            // The rect is copied only when a label texture exists, so a base without one keeps its
            // earlier rect.
            loc.SetMapText(bHot);
            if (loc.MapTextNode != null && loc.MapTextNode.Picture != null)
            {
                loc.MapTextNode.DispRect = loc.MapTextRectangle;
            }
        }

        // map area: the centered 4:3 interior of the screen (WPP.CalcInteriorRect)
        protected Rectangle MapRect()
        {
            // Without interior values, width is 1.34 times the height, centred. For example, a
            // 1280x720 screen gives width (int)964.8 = 964 and X = (1280 - 964) / 2 = 158.
            if (theApp.xInteriorWidth > 0 && theApp.yInteriorHeight > 0)
            {
                return new Rectangle(theApp.xOffset, 0, theApp.xInteriorWidth, theApp.yInteriorHeight);
            }
            int width = (int)(1.34 * theApp.ScreenRect.Height);
            return new Rectangle((theApp.ScreenRect.Width - width) / 2, 0, width, theApp.ScreenRect.Height);
        }

        protected void LayoutMap()
        {
            if (_mapBack == null)
            {
                return;
            }
            // Recorded even when there is no game, so a later resize compares against the rect
            // actually laid out.
            _lastScreenRect = theApp.ScreenRect;
            _rootDispNode.DispRect = theApp.ScreenRect;
            Rectangle mapRect = MapRect();
            _mapBack.DispRect = mapRect;
            _overlayNode.DispRect = new Rectangle(0, 0, mapRect.Width, mapRect.Height);
            LayoutStatusBar();
            if (_gameNode == null)
            {
                return;
            }
            // The control transforms receive the map offset and size before the locations are
            // placed and the overlay is rebuilt from the fans.
            _gameNode.InitControlTransforms(mapRect.X, mapRect.Width, mapRect.Height);
            // These are the scale factors from 1024x768 map pixels. For a 964x720 map they are
            // about 0.941 and 0.9375, and SetScaleFactors receives the same values.
            double dX = mapRect.Width / 1024.0;
            double dY = mapRect.Height / 768.0;

            LocationList locs = _gameNode.GetLocationList();
            if (locs != null)
            {
                foreach (Location loc in locs)
                {
                    PositionLocationNodes(loc, dX, dY);
                }
                foreach (Location loc in locs)
                {
                    foreach (Location.SeaRouteConnection sc in loc.ConnectedBases)
                    {
                        LineDraw line;
                        if (sc._locTo != null && _routeLines.TryGetValue(RouteKey(loc, sc._locTo), out line))
                        {
                            line.FromPt = loc.MapPoint;
                            line.ToPt = sc._locTo.MapPoint;
                        }
                    }
                }
            }
            UpdateTaskForceIcons();
            // Rebuilt on every layout, because the fan vertices depend on the map rect's scale and
            // offset.
            CreateControlOverlay();
            _mapBack.UpdateRects();
        }

        protected void PositionLocationNodes(Location loc, double dX, double dY)
        {
            Point mp = loc.MapPoint;
            // The sizes scale with the map but have floors. With dX 0.941 and dY 0.9375, the flag
            // is max(12, 15) x max(8, 10) = 15x10 and the target box is max(24, 30) = 30, each
            // centred on MapPoint.
            int fw = Math.Max(12, (int)(16 * dX));
            int fh = Math.Max(8, (int)(11 * dY));
            Rectangle flagRect = new Rectangle(mp.X - fw / 2, mp.Y - fh / 2, fw, fh);
            loc.BaseFlag.DispRect = flagRect;

            int ts = Math.Max(24, (int)(32 * dY));
            Rectangle targetRect = new Rectangle(mp.X - ts / 2, mp.Y - ts / 2, ts, ts);
            loc.MapTargetUndernode.DispRect = targetRect;
            loc.MapTargetNode.DispRect = targetRect;

            SetLocText(loc, false);
            Rectangle textRect = loc.MapTextRectangle;
            // With no label texture, a 40x10 box at MapNamePoint stands in, so the size bar and
            // hit button still get a place.
            if (textRect.Width == 0)
            {
                textRect = new Rectangle(loc.MapNamePoint.X, loc.MapNamePoint.Y, 40, 10);
            }
            // The size bar sits directly under the label, at least 20 pixels wide and 2 high.
            loc.MapSizeUnderNode.DispRect = new Rectangle(textRect.X, textRect.Bottom, Math.Max(20, textRect.Width), Math.Max(2, (int)(3 * dY)));
            loc.SetMapBaseSizeBar();

            DropTarget baseButton;
            if (_baseButtons.TryGetValue(loc, out baseButton))
            {
                baseButton.DispRect = Rectangle.Union(flagRect, textRect);
            }
            loc.UpdateTargetDisplays();
        }
        #endregion
        //####################################
        #region control overlay
        // the Japanese control area: GameNode's control fans written to the stencil buffer,
        // the animated overlay drawn where the stencil is set
        protected void CreateControlOverlay()
        {
            // Cleared first, so any early return or exception leaves no overlay rather than a
            // stale one.
            _controlOverlay = null;
            _overlayNode.StenciledOverlay = null;
            if (_gameNode == null || _overlayTexture == null || theApp.GraphicsManager == null || theApp.GraphicsManager.GraphicsDevice == null)
            {
                return;
            }
            try
            {
                Rectangle mapRect = _mapBack.DispRect;
                _gameNode.CreateControlMeshList();
                // Recorded before the build. If the build throws, _controlOverlay stays null and
                // CheckControlOverlay does not retry.
                _overlaySequence = _gameNode.IJNControlVectorSequenceNum;

                StencilOverlay so = new StencilOverlay(theApp);
                so.OverlayImage = _overlayTexture;
                // The overlay texture is a strip of 4 equal frames side by side, each a quarter of
                // its width, shown at 4 frames per second.
                so.SetAnimationParams(_overlayTexture.Width / 4, _overlayTexture.Height, 4);
                so.FramesPerSecond = 4;
                so.SetScaleFactors(mapRect.Width / 1024.0, mapRect.Height / 768.0, mapRect.X);
                so.InitVertexInfo(_gameNode.IJNControlRect, theApp.ScreenAspectRatio);
                GraphicsDevice device = theApp.GraphicsManager.GraphicsDevice;
                // The four control fans are added first and the uncontrol fans after them. Those
                // are written with reference 0 and cut holes around non-Japanese bases.
                ControlFan[] fans = { _gameNode.TokyoFan, _gameNode.ManchuriaFan, _gameNode.ChinaFan, _gameNode.SingaporeFan };
                foreach (ControlFan cf in fans)
                {
                    so.AddControlFan(device, cf);
                }
                foreach (UncontrolFan ucf in _gameNode.UnControlFans)
                {
                    so.AddUncontrolFan(device, ucf);
                }
                if (so.OverlayImage != null)
                {
                    _controlOverlay = so;
                    _overlayNode.StenciledOverlay = so;
                }
            }
            catch (Exception e)
            {
                // Logs the error and carries on without the overlay; the map still draws.
                theApp.logErrorWriteEvent("MapBoard: control overlay unavailable", e);
            }
        }

        protected void CheckControlOverlay()
        {
            // Only rebuilds an overlay that exists. After a failed build or a Draw failure it
            // stays off until the next LayoutMap calls CreateControlOverlay.
            if (_gameNode != null && _controlOverlay != null && _overlaySequence != _gameNode.IJNControlVectorSequenceNum)
            {
                CreateControlOverlay();
            }
        }
        #endregion
        //####################################
        #region status bar
        protected DispButton CreateButton(DispNode parent, string text, WPP.CommandID cmdID)
        {
            DispButton button = new DispButton();
            button.Text = text;
            button.Picture = _buttonBack;
            button.PictureColor = Color.White;
            button.AlwaysUseNormalColorForPicture = true;
            button.NormalColor = theApp.MenuNormalColor;
            button.HighlightColor = theApp.MenuHighlightColor;
            button.SelectedColor = theApp.MenuSelectedColor;
            button.DisabledColor = theApp.MenuDisabledColor;
            button.TextColor = theApp.MenuNormalColor;
            button.Font = theApp.SmallMenuFont;
            button.cmdID = cmdID;
            button.cmdTarget = this;
            parent.AddChild(button);
            return button;
        }

        protected DispButton CreateIcon(string textureName, WPP.CommandID cmdID)
        {
            DispButton icon = new DispButton();
            icon.Picture = theApp.GameContent.Load<Texture2D>(textureName);
            icon.NormalColor = Color.LightGray;
            icon.HighlightColor = Color.White;
            icon.SelectedColor = theApp.MenuSelectedColor;
            icon.DisabledColor = Color.Gray;
            icon.TextColor = Color.LightGray;
            icon.cmdID = cmdID;
            icon.cmdTarget = this;
            _barBack.AddChild(icon);
            return icon;
        }

        protected DispNode CreateText(DispNode parent, SpriteFont font, Color color, DispNode.Alignment align)
        {
            DispNode node = new DispNode();
            node.Font = font;
            node.TextColor = color;
            node.TextAlign = align;
            parent.AddChild(node);
            return node;
        }

        protected void CreateStatusBar()
        {
            _barBack = new DispNode();
            _barBack.Picture = _barTexture;
            _barBack.TextColor = Color.MidnightBlue;
            _barBack.Alpha = 210;
            _barBack._name = "status bar";
            _rootDispNode.AddChild(_barBack);

            // The bar's children get explicit rects in LayoutStatusBar, so their order there does
            // not matter. In _reportsBack, however, creation order decides how the buttons are
            // stacked.
            _menuButton = CreateButton(_barBack, "Menu", WPP.CommandID.MainMenu);
            _reportsButton = CreateButton(_barBack, "Reports", WPP.CommandID.Reports);
            _routesButton = CreateButton(_barBack, "Routes", WPP.CommandID.ToggleRouteLines);
            _dateDisplay = CreateText(_barBack, theApp.NormalFont, Color.White, DispNode.Alignment.Center);
            _oilIcon = CreateIcon("Content\\Graphics\\OilIcon", WPP.CommandID.OilReservesPanel);
            _oilText = CreateText(_barBack, theApp.SmallFont, Color.White, DispNode.Alignment.Left);
            _seaLanesIcon = CreateIcon("Content\\Graphics\\SeaLaneIcon", WPP.CommandID.SeaLanesPanel);
            _seaLanesText = CreateText(_barBack, theApp.SmallFont, Color.White, DispNode.Alignment.Left);
            _b29Icon = CreateIcon("Content\\Graphics\\B29Icon", WPP.CommandID.B29Panel);
            _b29Text = CreateText(_barBack, theApp.SmallFont, Color.White, DispNode.Alignment.Left);
            _NetStatus = CreateText(_barBack, theApp.SmallFont, Color.White, DispNode.Alignment.Center);
            _NetStatus.IsVisible = false;
            _executeButton = CreateButton(_barBack, "Execute", WPP.CommandID.ExecuteMissions);
            _executeButton.Font = theApp.MenuFont;

            // The prompt is a child of the root, not the bar, so it can sit below the bar; it
            // ignores hit tests.
            _promptDisplay = CreateText(_rootDispNode, theApp.NormalFont, Color.Yellow, DispNode.Alignment.Center);
            _promptDisplay.IsVisible = false;
            _promptDisplay.IgnoreHitTest = true;

            _reportsBack = new DispNode();
            _reportsBack.Picture = _barTexture;
            _reportsBack.TextColor = Color.MidnightBlue;
            _reportsBack.Alpha = 230;
            _reportsBack.IsVisible = false;
            _rootDispNode.AddChild(_reportsBack);
            CreateButton(_reportsBack, "Allied Forces", WPP.CommandID.AlliedForces);
            CreateButton(_reportsBack, "Japanese Forces", WPP.CommandID.JapaneseForces);
            CreateButton(_reportsBack, "Battles", WPP.CommandID.BattleList);
            CreateButton(_reportsBack, "Turn Messages", WPP.CommandID.ReplayMessages);
        }

        protected void LayoutStatusBar()
        {
            int width = theApp.ScreenRect.Width;
            _barBack.DispRect = new Rectangle(0, 0, width, BarHeight);
            _menuButton.DispRect = new Rectangle(4, 2, 100, BarHeight - 4);
            _reportsButton.DispRect = new Rectangle(108, 2, 100, BarHeight - 4);
            _routesButton.DispRect = new Rectangle(212, 2, 100, BarHeight - 4);
            _dateDisplay.DispRect = new Rectangle(316, 2, 184, BarHeight - 4);
            // Each icon and text pair takes BarHeight + 62 = 94 pixels, so the icons land at 504,
            // 598 and 692 and x ends at 786.
            int x = 504;
            DispNode[] vcNodes = { _oilIcon, _oilText, _seaLanesIcon, _seaLanesText, _b29Icon, _b29Text };
            for (int i = 0; i < vcNodes.Length; i += 2)
            {
                vcNodes[i].DispRect = new Rectangle(x, 2, BarHeight - 4, BarHeight - 4);
                vcNodes[i + 1].DispRect = new Rectangle(x + BarHeight, 2, 58, BarHeight - 4);
                x += BarHeight + 62;
            }
            _executeButton.DispRect = new Rectangle(width - 154, 2, 150, BarHeight - 4);
            // The network status fills the gap between 786 and 158 from the right edge. For
            // example, a 1280-wide screen gives 336 pixels, and the width is clamped to 0 on
            // screens too narrow for it.
            _NetStatus.DispRect = new Rectangle(x, 2, Math.Max(0, width - 158 - x), BarHeight - 4);
            _promptDisplay.DispRect = new Rectangle(0, BarHeight + 4, width, 24);

            // A dropdown under the Reports button (x 108), 4 * 32 + 4 = 132 high, holding its four
            // buttons at y 2, 34, 66 and 98.
            _reportsBack.DispRect = new Rectangle(108, BarHeight, 208, 4 * BarHeight + 4);
            int y = 2;
            foreach (DispNode b in _reportsBack.children)
            {
                b.DispRect = new Rectangle(4, y, 200, BarHeight - 4);
                y += BarHeight;
            }
        }

        protected void SetTextIfChanged(DispNode node, string text)
        {
            // UpdateStatusBar calls this every frame, so text is assigned only when it differs.
            if (node != null && node.Text != text)
            {
                node.Text = text;
            }
        }

        protected void SetEnabled(DispButton button, bool bEnabled)
        {
            if (button.Enabled != bEnabled)
            {
                button.Enabled = bEnabled;
            }
        }

        protected void UpdateStatusBar()
        {
            if (_barBack == null || _gameNode == null)
            {
                return;
            }
            SetTextIfChanged(_dateDisplay, _gameNode.DateDisplay());
            SetTextIfChanged(_oilText, _gameNode.OilScore.ToString());
            SetTextIfChanged(_seaLanesText, _gameNode.SeaLanesScore.ToString() + " / " + _gameNode._SeaLanesScoreNeeded.ToString());
            SetTextIfChanged(_b29Text, _gameNode.StrategicBombingScore.ToString() + " / " + _gameNode._BombingScoreNeeded.ToString());
            // In orders mode with no winner, everything is enabled except Execute while
            // _executePanel is open. Once there is a winner, the reports, routes and score icons
            // stay enabled and Execute is disabled. Outside orders mode with no winner, all of
            // them are disabled and the reports dropdown is hidden. The Menu button is never
            // touched here.
            bool bOrders = theApp.IsOrdersMode && _gameNode.Winner == sides.None;
            bool bReports = bOrders || _gameNode.Winner != sides.None;
            SetEnabled(_executeButton, bOrders && _executePanel == null);
            SetEnabled(_reportsButton, bReports);
            SetEnabled(_routesButton, bReports);
            SetEnabled(_oilIcon, bReports);
            SetEnabled(_seaLanesIcon, bReports);
            SetEnabled(_b29Icon, bReports);
            if (!bReports)
            {
                _reportsBack.IsVisible = false;
            }
        }

        public override void ShowNetworkStatus()
        {
            if (_NetStatus != null)
            {
                // Shown only in network games; the text and colour are updated only then.
                _NetStatus.IsVisible = theApp.IsNetGame;
                if (theApp.IsNetGame)
                {
                    SetTextIfChanged(_NetStatus, NetworkStatusText());
                    _NetStatus.TextColor = PickTextColorForNetworkStatus();
                }
            }
        }
        #endregion
        //####################################
        #region map display maintenance
        public void UpdateTaskForceIcons()
        {
            // Returns before the map is built, so the Location display nodes it touches exist
            // whenever it runs.
            if (_gameNode == null || !_bMapBuilt)
            {
                return;
            }
            LocationList locs = _gameNode.GetLocationList();
            if (locs != null)
            {
                foreach (Location loc in locs)
                {
                    if (loc.LSTDisplay != null)
                    {
                        // A location with any Allied LST shows the Allied transport picture,
                        // otherwise the Japanese one.
                        loc.LSTDisplay.Picture = (loc.ShipsOfTypePresent(sides.Allies, Ship.type.LST) > 0) ? loc.AlliedTT : loc.IJNTT;
                    }
                    loc.UpdateShips();
                }
            }
            _shipLayer.UpdateRects();
            _mapBack.UpdateRects();
        }

        public override void Refresh()
        {
            // An unbuilt map is built instead. BuildMap lays out and resets highlights itself, so
            // the rest of Refresh is skipped.
            if (!_bMapBuilt)
            {
                BuildMap();
                return;
            }
            if (_gameNode != null)
            {
                LocationList locs = _gameNode.GetLocationList();
                if (locs != null)
                {
                    foreach (Location loc in locs)
                    {
                        loc.BaseFlag = loc.BaseFlag;        // the setter redoes the flag for the current side
                        loc.SetMapBaseSizeBar();
                        loc.UpdateTargetDisplays();
                    }
                }
            }
            CheckControlOverlay();
            UpdateStatusBar();
        }

        public void ClearAllTargetAnims()
        {
            if (_targetLayer != null)
            {
                // Hides every node on the target layer, under-nodes included; UpdateTargetDisplays
                // shows the needed ones again.
                foreach (DispNode node in _targetLayer.children)
                {
                    node.IsVisible = false;
                }
            }
        }

        public void ClearAllRouteHightlights()
        {
            // Resets every line to the plain colour and level 0, visible only while route lines
            // are switched on.
            bool bShow = (_gameNode != null) && _gameNode.ShowRouteLines;
            foreach (LineDraw line in _routeLines.Values)
            {
                line.HighlightLevel = 0;
                line.TextColor = RouteColor;
                line.IsVisible = bShow;
            }
        }

        public void InitializedMissionHighlights(OOB oob)
        {
            if (oob != null)
            {
                foreach (TaskForce tf in oob.taskForces)
                {
                    // Only a task force that has a mission, both ends set, a destination different
                    // from its location, and a side whose missions are shown gets its route
                    // highlighted.
                    if (tf.destination != null && tf.location != null && tf.destination != tf.location
                        && tf.Mission != ShipGroup.MissionType.None && theApp.ShowMissionsForSide(tf.side))
                    {
                        HighlightMissionRoute(tf);
                    }
                }
            }
            if (_gameNode != null)
            {
                LocationList locs = _gameNode.GetLocationList();
                if (locs != null)
                {
                    foreach (Location loc in locs)
                    {
                        loc.UpdateTargetDisplays();
                    }
                }
            }
        }

        // colours each leg of the TF's path the way its path check rates the leg
        protected void HighlightMissionRoute(TaskForce tf)
        {
            // No path means no highlight for this task force.
            List<IPathable> path = new NORRIREL.AI.AStar.AStar().FindPath(tf.location, tf.destination, tf);
            if (path == null)
            {
                return;
            }
            tf.StartPathCheck(path);
            // path[0] is the start, so each i names the leg from path[i-1] to path[i]. NextStep is
            // called before the line lookup, so the path check stays on the right leg even when a
            // pair has no line.
            for (int i = 1; i < path.Count; i++)
            {
                PathStepType step = tf.NextStep();
                LineDraw line;
                Location from = path[i - 1] as Location;
                Location to = path[i] as Location;
                if (from != null && to != null && _routeLines.TryGetValue(RouteKey(from, to), out line))
                {
                    // The level counts the task forces sharing a leg, and the last one sets the
                    // colour. For example, two task forces over one leg leave level 2 and the
                    // second one's colour, and the toggle then keeps that line visible.
                    line.HighlightLevel = line.HighlightLevel + 1;
                    line.TextColor = ColorForPathStep(step);
                    line.IsVisible = true;
                }
            }
        }

        protected Color ColorForPathStep(PathStepType step)
        {
            switch (step)
            {
                case PathStepType.Ok: return Color.LightGreen;
                case PathStepType.NoReturn: return Color.Yellow;
                case PathStepType.BeyondRange: return Color.Orange;
                case PathStepType.Blocked: return Color.Red;
                default: return Color.White;
            }
        }

        protected void ResetMissionHighlights()
        {
            // Clearing must come first, because HighlightMissionRoute only increments levels and
            // would otherwise add to old counts.
            ClearAllRouteHightlights();
            ClearAllTargetAnims();
            if (_gameNode != null)
            {
                InitializedMissionHighlights(_gameNode.GetOOB(theApp.PlayAs));
            }
        }

        protected void HandleToggleRouteLines()
        {
            if (_gameNode != null)
            {
                // Only lines at level 0 follow the toggle; highlighted legs stay visible.
                _gameNode.ShowRouteLines = !_gameNode.ShowRouteLines;
                foreach (LineDraw line in _routeLines.Values)
                {
                    if (line.HighlightLevel == 0)
                    {
                        line.IsVisible = _gameNode.ShowRouteLines;
                    }
                }
            }
        }

        protected void HandleHoverBase(Element eSubject)
        {
            Location loc = eSubject as Location;
            // A null or non-Location subject clears the hot label without setting a new one.
            if (loc != _hotLoc)
            {
                if (_hotLoc != null)
                {
                    SetLocText(_hotLoc, false);
                }
                _hotLoc = loc;
                if (_hotLoc != null)
                {
                    SetLocText(_hotLoc, true);
                }
            }
        }
        #endregion
        //####################################
        #region update, draw, resize
        public override void Update(GameTime gameTime, KeyboardState kbdState, MouseState mouseState, GamePadState gamepad1State)
        {
            ShowNetworkStatus();
            // The overlay is checked for a sequence change before Apply advances its animation.
            CheckControlOverlay();
            if (_controlOverlay != null)
            {
                _controlOverlay.Apply(gameTime);
            }
            UpdateExecuteCountdown(gameTime);
            base.Update(gameTime, kbdState, mouseState, gamepad1State);
            // When base.Update leaves no mouse-capture node, the hot label is reset.
            if (_hotLoc != null && _mouseCaptureNode == null)
            {
                SetLocText(_hotLoc, false);
                _hotLoc = null;
            }
            UpdateStatusBar();
        }

        public override void Draw(GameTime gameTime)
        {
            if (_controlOverlay != null)
            {
                try
                {
                    // The stencil must be written before base.Draw, which draws the overlay node
                    // that uses it. On failure the overlay is switched off until the next
                    // CreateControlOverlay.
                    _controlOverlay.WriteStencilBuffer();
                }
                catch (Exception e)
                {
                    theApp.logErrorWriteEvent("MapBoard: control overlay disabled", e);
                    _controlOverlay = null;
                    _overlayNode.StenciledOverlay = null;
                }
            }
            base.Draw(gameTime);
        }

        public override void Resize()
        {
            base.Resize();
            // Before the first initialize, nothing is laid out; OnFirstInitialize does it through
            // BuildMap.
            if (_bInitialized && _lastScreenRect != theApp.ScreenRect)
            {
                LayoutMap();
            }
        }
        #endregion
    };
    #endregion
}
