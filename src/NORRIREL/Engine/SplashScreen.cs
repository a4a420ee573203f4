/*
 * Runs the game's opening sequence and then its main menu screen. The first Draw call builds a
 * full-screen logo layer and an empty title container. Later Draw calls advance a timed chain in
 * BumpSplashScreen: fade the two text nodes, fade the logos, hide them and fade in three title
 * images one after another, then open the main menu. Each step sets elapsedNextBump, the real-time
 * deadline for the next step, so Draw drives the sequence rather than Update. Enter or Escape, or
 * a SplashSeconds of zero, skips straight to ShowMainMenu, and Update reopens the menu whenever
 * the panel stack becomes empty.
 */
using System;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

using NORRIREL.Disp;

namespace NORRIREL.Engine
{
    /// <summary>
    /// A State whose root display node shows the splash background, cropped by SetImageSrcRect on
    /// narrow screens, with the logo, title and menu nodes hung beneath it.
    /// </summary>
    public class SplashScreen : State
    {
        /// <summary>
        /// Only its zero check in DoTitleSplash is read here: zero skips the whole sequence, and
        /// any other value runs the fixed timings coded in BumpSplashScreen.
        /// </summary>
        public int SplashSeconds;
        public bool autoloadGame;

        /// <summary>
        /// Set by ShowMainMenu; once true, Draw stops advancing the splash sequence and Update
        /// reopens the menu when the panel stack empties.
        /// </summary>
        public bool bShowMainMenu;
        /// <summary>
        /// Set by the first Draw call through DoTitleSplash, so the setup there runs once.
        /// </summary>
        private bool bSplashInitialized;

        public SpriteFont TitleFont;
        public SpriteFont SubtitleFont;
        public SpriteFont InfoFont;

        protected DispNode _shrapnelLogo;
        protected DispNode _TELSAVIALogo;
        protected DispNode _andText;
        protected DispNode _present;
        protected DispNode _blackbackground;

        protected Texture2D _splashBackground;

        protected MainMenu mainMenuPanel;

        // Title animation stuff
        protected DispNode TitleText;
        protected TextFadeEffect TitleFadeEffect;
        /// <summary>
        /// Real-time deadline compared against gameTime.TotalRealTime in Draw; each step of the
        /// sequence moves it forward.
        /// </summary>
        private TimeSpan elapsedNextBump;
        private DispNode CopyrightText;
        private DispNode VersionText;

        /// <summary>
        /// Title image nodes added to TitleText in BumpSplashScreen; the first one still null tells
        /// which fade-in step comes next.
        /// </summary>
        private DispNode d1;
        private DispNode d2;
        private DispNode d3;
        /// <summary>
        /// Step flags for BumpSplashScreen: the words fade first, then the logos.
        /// </summary>
        private bool bFadingWords;
        private bool bFadingLogos;

        /// <summary>
        /// Shared by MoveLogos and ShowMainMenu so the intro music is started only once, whichever
        /// of them runs first.
        /// </summary>
        bool bPlayedIntroTheme;

        /// <summary>
        /// TitleText starts null, which DoTitleSplash uses as the sign that the logo layer is not
        /// built yet; SplashSeconds defaults to 6.
        /// </summary>
        public SplashScreen(WPP game)
            : base(game)
        {
            TitleText = null;
            SplashSeconds = 6;
        }

        /// <summary>
        /// Initialize also puts _splashBackground on the root, which is still null if Initialize
        /// runs before this method; setting it here as well covers either order.
        /// </summary>
        public override void LoadGraphicsContent(bool loadAllContent)
        {
            base.LoadGraphicsContent(loadAllContent);
            TitleFont = theApp.GameContent.Load<SpriteFont>("Content\\Fonts\\TitleFont3D");
            SubtitleFont = theApp.GameContent.Load<SpriteFont>("Content\\Fonts\\SubtitleFont");
            InfoFont = theApp.NormalFont;
            _splashBackground = theApp.GameContent.Load<Texture2D>("Content\\Backgrounds\\Splash");
            if (_rootDispNode != null)
            {
                _rootDispNode.Picture = _splashBackground;
                _rootDispNode.PictureColor = Color.White;
            }
        }

        public override void UnloadGraphicsContent(bool unloadAllContent)
        {
            base.UnloadGraphicsContent(unloadAllContent);
        }

        // return true if key handled
        public override bool OnKeyDown(GameTime gameTime, Keys keyDown, KeyboardState kbdState, MouseState mouseState, GamePadState gamepad1State)
        {
            // first, allow app-level to respond
            if (base.OnKeyDown(gameTime, keyDown, kbdState, mouseState, gamepad1State))
                return true;

            // check for hot keys
            if (keyDown == Keys.Enter || keyDown == Keys.Escape)
            {
                // Only the first press skips the splash; once the menu is showing the key is left
                // unhandled here, and the base call above has already offered it to the open
                // panel.
                if (!bShowMainMenu)
                {
                    ShowMainMenu();
                    return true;
                }
            }
            return false;
        }

        public override void Update(GameTime gameTime, KeyboardState kbdState, MouseState mouseState, GamePadState gamepad1State)
        {
            // update effects
            base.Update(gameTime, kbdState, mouseState, gamepad1State);

            // When every panel has been closed, the main menu is rebuilt and pushed again, so this
            // screen never sits without a menu.
            if (bShowMainMenu && _MenuStack.Count == 0)
            {
                ShowMainMenu();
            }
        }

        public override void Draw(GameTime gameTime)
        {
            // The first frame only builds the logo layer; the timed steps start on later frames.
            if (!bSplashInitialized)
            {
                DoTitleSplash(gameTime);
            }
            else
            {
                if (!bShowMainMenu)
                {
                    // When the deadline passes, exactly one step runs, and that step sets the next
                    // deadline.
                    if (gameTime.TotalRealTime > elapsedNextBump)
                    {
                        BumpSplashScreen(gameTime);
                    }
                }
            }
            
            base.Draw(gameTime);
        }

        public override void Resize()
        {
            base.Resize();

            int x = FindCenterXPos(600);
            int y = FindEquivalentYPos(20);

            if (TitleText != null)
            {
                TitleText.DispRect = new Rectangle(x, y, 600, 100);
            }

            if (CopyrightText != null)
            {
                CopyrightText.DispRect = new Rectangle(10, YFromBottom(33), 600, 30);
            }

            if (VersionText != null)
            {
                VersionText.DispRect = new Rectangle(XFromRight(224), YFromBottom(33), 214, 30);
            }

            SetImageSrcRect();
        }

        /// <summary>
        /// Starts one-second fades from alpha 255 to 0 on the two text nodes. The flag is set even
        /// when the nodes are missing, so BumpSplashScreen moves on either way.
        /// </summary>
        protected void FadeWords(GameTime gameTime)
        {
            if (_andText != null)
            {
                TimeSpan duration = new TimeSpan(0, 0, 0, 1, 0);

                TextFadeEffect f = new TextFadeEffect(_andText, gameTime.TotalRealTime, duration, 255, 0);
                AddDispEffect(f);

                TextFadeEffect f2 = new TextFadeEffect(_present, gameTime.TotalRealTime, duration, 255, 0);
                AddDispEffect(f2);
            }

            bFadingWords = true;
        }

        /// <summary>
        /// Same pattern for the two logo nodes, with a duration of 2 seconds and 5 milliseconds;
        /// BumpSplashScreen waits 2.5 seconds before the next step.
        /// </summary>
        protected void FadeLogos(GameTime gameTime)
        {
            if (_shrapnelLogo != null)
            {
                TimeSpan duration = new TimeSpan(0, 0, 0, 2, 5);

                TextFadeEffect f = new TextFadeEffect(_shrapnelLogo, gameTime.TotalRealTime, duration, 255, 0);
                AddDispEffect(f);

                TextFadeEffect f2 = new TextFadeEffect(_TELSAVIALogo, gameTime.TotalRealTime, duration, 255, 0);
                AddDispEffect(f2);
            }

            bFadingLogos = true;
        }

        /// <summary>
        /// Builds a screen-sized node with the solid background picture and hangs the two logos and
        /// the two text nodes under it, placed around the screen center. Example: on a 1280x720
        /// screen CenterX is 640, so the left logo spans x 190 to 590 and the right one starts at
        /// 690.
        /// </summary>
        protected void ShowLogos()
        {
            _blackbackground = new DispNode();
            _blackbackground.DispRect = TheApp.ScreenRect;
            _blackbackground.Picture = theApp.GameContent.Load<Texture2D>("Content\\Backgrounds\\SolidBlue");
            _blackbackground.TextColor = Color.Black;
            _rootDispNode.AddChild(_blackbackground);

            _shrapnelLogo = new DispNode();
            _shrapnelLogo.DispRect = new Rectangle(CenterX - 450, CenterY - 95, 400, 190);
            _shrapnelLogo.Picture = theApp.GameContent.Load<Texture2D>("Content\\Graphics\\shrapnel");
            _shrapnelLogo.TextColor = Color.White;
            _blackbackground.AddChild(_shrapnelLogo);

            _TELSAVIALogo = new DispNode();
            _TELSAVIALogo.DispRect = new Rectangle(CenterX + 50, CenterY - 66, 400, 133);
            _TELSAVIALogo.Picture = theApp.GameContent.Load<Texture2D>("Content\\Graphics\\TELSAVIALogo");
            _TELSAVIALogo.TextColor = Color.White;
            _blackbackground.AddChild(_TELSAVIALogo);

            _andText = new DispNode();
            _andText.DispRect = new Rectangle(CenterX - 55, CenterY - 10, 100, 20);
            _andText.TextColor = Color.White;
            _andText.Font = theApp.GameContent.Load<SpriteFont>("Content\\Fonts\\PanelHeading");
            _andText.Text = "and";
            _blackbackground.AddChild(_andText);

            _present = new DispNode();
            _present.DispRect = new Rectangle(CenterX - 200, CenterY + 150, 400, 50);
            _present.TextColor = Color.White;
            _present.Font = theApp.GameContent.Load<SpriteFont>("Content\\Fonts\\TitleFont");
            _present.Text = "p r e s e n t";
            _blackbackground.AddChild(_present);

            bFadingLogos = false;
        }

        /// <summary>
        /// Starts the music if needed and takes the logo layer off screen. The layer and the logos
        /// are hidden and moved to the bottom corners, the text nodes are dropped, and the root
        /// gets back the splash background and its crop. The null checks let it run even if the
        /// logo layer was never built, as when SplashSeconds is zero.
        /// </summary>
        protected void MoveLogos()
        {
            if (!bPlayedIntroTheme)
            {
                theApp.PlayMusic(WPP.MusicCues.FleetsAtSea);
                bPlayedIntroTheme = true;
            }

            // move the logos to the screen corners and hide them
            if (_blackbackground != null)
            {
                _blackbackground.IsVisible = false;
            }

            if (_shrapnelLogo != null)
            {
                _shrapnelLogo.DispRect = new Rectangle(0, theApp.ScreenRect.Height - 54, 100, 54);
                _shrapnelLogo.IsVisible = false;
            }

            if (_TELSAVIALogo != null)
            {
                _TELSAVIALogo.DispRect = new Rectangle(theApp.ScreenRect.Width - 100, theApp.ScreenRect.Height - 34, 100, 34);
                _TELSAVIALogo.IsVisible = false;
            }

            if (_andText != null)
            {
                _rootDispNode.RemoveChild(_andText);
                _andText = null; 
            }

            if (_present != null)
            {
                _rootDispNode.RemoveChild(_present);
                _present = null;
            }

            _rootDispNode.Picture = _splashBackground;
            _rootDispNode.TextColor = Color.White;

            SetImageSrcRect();
        }

        /// <summary>
        /// Runs one step per call, chosen by the first unfinished stage. The stages are: fade the
        /// words (next step after 1 s), fade the logos (2.5 s), hide the logos and fade in d1 (2
        /// s), then d2 (2 s), then d3 (4.5 s), then open the menu. With the 4 s wait set in
        /// DoTitleSplash, the menu appears about 16 s after the first frame. Each title image fades
        /// from alpha 0 to 255 over duration.
        /// </summary>
        protected void BumpSplashScreen(GameTime gameTime)
        {
            TimeSpan duration = new TimeSpan(0, 0, 0, 2, 0);

            if (!bFadingWords)
            {
                FadeWords(gameTime);
                elapsedNextBump = gameTime.TotalRealTime + new TimeSpan(0, 0, 0, 0, 1000);
            }
            else if (!bFadingLogos)
            {
                FadeLogos(gameTime);
                elapsedNextBump = gameTime.TotalRealTime + new TimeSpan(0, 0, 0, 0, 2500);
            }
            else if (d1 == null)
            {
                MoveLogos();

                d1 = new DispNode();
                d1.DispRect = new Rectangle(FindCenterXPos(291), FindEquivalentYPos(200), 291, 72);
                d1.Font = TitleFont;
                d1.TextColor = Color.White;
                d1.Alpha = 0;
                d1.Picture = theApp.GameContent.Load<Texture2D>("Content\\Backgrounds\\WPP_WAR");
                d1.DontScalePicture = true;
                // TitleText is the container built in DoTitleSplash; ShowMainMenu later removes it
                // from the root, taking the three images out of the tree with it.
                TitleText.AddChild(d1);

                TextFadeEffect f = new TextFadeEffect(d1, gameTime.TotalRealTime, duration, 0, 255);
                AddDispEffect(f);
                elapsedNextBump = gameTime.TotalRealTime + new TimeSpan(0, 0, 0, 0, 2000);
            }
            else if (d2 == null)
            {
                d2 = new DispNode();
                d2.DispRect = new Rectangle(FindCenterXPos(291), FindEquivalentYPos(288), 291, 72);
                d2.Font = TitleFont;
                d2.TextColor = Color.White;
                d2.Alpha = 0;
                d2.Picture = theApp.GameContent.Load<Texture2D>("Content\\Backgrounds\\WPP_PLAN");
                d2.DontScalePicture = true;
                TitleText.AddChild(d2);

                TextFadeEffect f = new TextFadeEffect(d2, gameTime.TotalRealTime, duration, 0, 255);
                AddDispEffect(f);
                elapsedNextBump = gameTime.TotalRealTime + new TimeSpan(0, 0, 0, 0, 2000);
            }
            else if (d3 == null)
            {
                d3 = new DispNode();
                d3.DispRect = new Rectangle(FindCenterXPos(291), FindEquivalentYPos(376), 291, 72);
                d3.Font = TitleFont;
                d3.TextColor = Color.White;
                d3.Alpha = 0;
                d3.Picture = theApp.GameContent.Load<Texture2D>("Content\\Backgrounds\\WPP_PACIFIC");
                d3.DontScalePicture = true;
                TitleText.AddChild(d3);

                TextFadeEffect f = new TextFadeEffect(d3, gameTime.TotalRealTime, duration, 0, 255);
                AddDispEffect(f);
                elapsedNextBump = gameTime.TotalRealTime + new TimeSpan(0, 0, 0, 0, 4500);
            }
            else
            {
                ShowMainMenu();
            }
        }

        /// <summary>
        /// Runs once from Draw. The TitleText null check keeps the logo layer from being built
        /// twice; TitleText covers the whole root rect and later receives the title images.
        /// </summary>
        protected void DoTitleSplash(GameTime gameTime)
        {
            if (SplashSeconds == 0)
            {
                ShowMainMenu();
            }
            else
            {
                // set up the startup screen
                if (TitleText == null)
                {
                    ShowLogos();
                    // The logos stay fully visible for four seconds before the first fade.
                    elapsedNextBump = gameTime.TotalRealTime + new TimeSpan(0, 0, 0, 0, 4000);

                    TitleText = new DispNode();
                    TitleText.DispRect = _rootDispNode.DispRect;
                    _rootDispNode.AddChild(TitleText);
                }
            }
            
            bSplashInitialized = true;
        }

        protected void ShowMainMenu()
        {
            if (!bPlayedIntroTheme)
            {
                theApp.PlayMusic(WPP.MusicCues.FleetsAtSea);
                bPlayedIntroTheme = true;
            }

            MoveLogos();

            _rootDispNode.Picture = _splashBackground;
            _rootDispNode.TextColor = Color.White;
            SetImageSrcRect();

            // Stops Draw from running further splash steps.
            bShowMainMenu = true;

            if (TitleText != null)
            {
                // Drops the old container and any title images under it, so repeated calls do not
                // stack title nodes.
                _rootDispNode.RemoveChild(TitleText);
            }

            int x = FindCenterXPos(600);
            int y = FindEquivalentYPos(20);

            TitleText = new DispNode();
            TitleText.DispRect = new Rectangle(x, y, 600, 100);
            TitleText.Font = TitleFont;
            TitleText.TextColor = Color.White;
            TitleText.Alpha = 255;
            TitleText.Picture = theApp.GameContent.Load<Texture2D>("Content\\Backgrounds\\WarPlanPacific");
            TitleText.DontScalePicture = true;
            _rootDispNode.AddChild(TitleText);


            if (CopyrightText == null)
            {
                CopyrightText = new DispNode();
                _rootDispNode.AddChild(CopyrightText);
            }

            CopyrightText.DispRect = new Rectangle(10, YFromBottom(33), 600, 30);
            CopyrightText.TextAlign = DispNode.Alignment.Left;
            CopyrightText.Font = InfoFont;
            CopyrightText.TextColor = Color.Black;
            CopyrightText.Alpha = 255;
            CopyrightText.Text = "Copyright 2008, Northwind Games, LLC.  All Rights Reserved.";

            if (VersionText == null)
            {
                VersionText = new DispNode();
                _rootDispNode.AddChild(VersionText);
            }

            VersionText.DispRect = new Rectangle(XFromRight(224), YFromBottom(33), 214, 30);
            VersionText.TextAlign = DispNode.Alignment.Right;
            VersionText.Font = InfoFont;
            VersionText.TextColor =Color.Black;
            VersionText.Alpha = 255;
            VersionText.Text = theApp.VersionString;

            // The panel is created and initialized once and reused each time the menu is reopened.
            if (mainMenuPanel == null)
            {
                mainMenuPanel = new MainMenu(theApp);
                mainMenuPanel.DimBackground = false;
                mainMenuPanel.Initialize();
            }

            // Pushing the panel makes it curMenu in State, which then gets key input first.
            OpenStackedPanel(mainMenuPanel);

        }

        /// <summary>
        /// Screen center from the current screen rect, using integer division: a width of 1280
        /// gives 640.
        /// </summary>
        private int CenterX
        {
            get { return theApp.ScreenRect.Width / 2; }
        }
        private int CenterY
        {
            get { return theApp.ScreenRect.Height / 2; }
        }

        /// <summary>
        /// Builds the root node only once; a repeat call just re-initializes the active keys.
        /// </summary>
        public override void Initialize()
        {
            if (_rootDispNode == null)
            {
                CreateRootDispNode();
                _rootDispNode.DispRect = theApp.ScreenRect;
                _rootDispNode.Picture = _splashBackground;
                _rootDispNode.TextColor = Color.White;
                SetImageSrcRect();
            }

            InitActiveKeys();
        }

        /// <summary>
        /// On screens with an aspect ratio up to 1.34, crops the background horizontally to the
        /// screen size. The crop starts at half the difference between a width of height times
        /// 1.778 and the screen width. Example: 1024x768 gives a width of (int)(768*1.778)=1365 and
        /// a source rect of (170, 0, 1024, 768). Wider screens clear the crop.
        /// </summary>
        protected void SetImageSrcRect()
        {
            if (theApp.ScreenAspectRatio <= 1.34)
            {
                int adjustedWidth = (int)(theApp.ScreenRect.Height * 1.778);
                Rectangle srcRect = new Rectangle((int)((adjustedWidth - theApp.ScreenRect.Width) / 2), 0, theApp.ScreenRect.Width, theApp.ScreenRect.Height);
                _rootDispNode.ClipSrcRect(true, srcRect);
            }
            else
            {
                _rootDispNode.ClipSrcRect(false, Rectangle.Empty);
            }

        }
    }

}
