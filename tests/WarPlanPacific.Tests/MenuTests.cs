/*
 * Walks the front-end menus: splash to main menu, new game and side choice, the prompt that guards
 * an unsaved game, screen size and sound options, and credits. Commands go straight to a panel's
 * OnCommand or come as clicks through the fixture, and the panel on top of the current state's
 * stack is checked after each step, with frames run where a change shows only on a later update.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using NORRIREL;
using NORRIREL.Engine;
using NORRIREL.Parser;
using Xunit;

namespace WarPlanPacific.Tests
{
    [Collection("Game")]
    public class MenuTests
    {
        readonly GameFixture _f;
        public MenuTests(GameFixture f) { _f = f; }

        [Fact]
        public void SplashLeadsToMainMenuAndNewGameToSideChoice()
        {
            _f.Game.GotoSplashScreen();
            var splash = Assert.IsType<SplashScreen>(_f.CurState);
            splash.bShowMainMenu = false;
            // Enter is passed both as the key and as the keyboard's pressed state; the mouse and
            // gamepad states are defaults.
            splash.OnKeyDown(new GameTime(), Keys.Enter, new KeyboardState(Keys.Enter), new MouseState(), new GamePadState());
            _f.Frames(2);
            var main = Assert.IsType<MainMenu>(_f.TopPanel);

            main.OnCommand(Point.Zero, WPP.CommandID.NewGame, null, null);
            _f.Frames(1);
            Assert.IsType<NewGameMenu>(_f.TopPanel);
        }

        [Fact]
        public void MouseClicksReachPanelsOpenedAfterTheOnesUnderTheMouseClosed()
        {
            _f.ToMainMenu();
            _f.ClickButton("New Game");      // the new menu's button under the mouse takes it on hover
            Assert.IsType<NewGameMenu>(_f.TopPanel);
            // After the close and one frame, the Options click must still reach the main menu
            // though the panel that was under the mouse is gone.
            _f.CurState.ClosePanelStack();
            _f.Frames(1);
            _f.ClickButton("Options");
            Assert.IsType<OptionsMenu>(_f.TopPanel);
        }

        [Fact]
        public void NewGameWithAnUnsavedGameAsksToAbandon()
        {
            _f.Game.StartNewLocalGame(NORRIREL.Elements.sides.Allies, null);
            _f.Frames(1);
            // With unsaved set, NewGame opens AbandonGamePanel; a fresh MainMenu is built,
            // initialized and stacked over the current state to issue it.
            _f.Game.ActiveGame.unsaved = true;
            var main = new MainMenu(_f.Game);
            main.Initialize();
            _f.CurState.OpenStackedPanel(main);

            main.OnCommand(Point.Zero, WPP.CommandID.NewGame, null, null);
            var ask = Assert.IsType<AbandonGamePanel>(_f.TopPanel);
            // No keeps the game unsaved and returns to the main menu; the second try answers yes,
            // which clears the flag and goes on to NewGameMenu.
            ask.OnCommand(Point.Zero, WPP.CommandID.ConfirmNo, null, null);
            Assert.True(_f.Game.ActiveGame.unsaved);
            Assert.IsType<MainMenu>(_f.TopPanel);

            main.OnCommand(Point.Zero, WPP.CommandID.NewGame, null, null);
            ask = Assert.IsType<AbandonGamePanel>(_f.TopPanel);
            ask.OnCommand(Point.Zero, WPP.CommandID.CofirmYes, null, null);
            Assert.False(_f.Game.ActiveGame.unsaved);
            Assert.IsType<NewGameMenu>(_f.TopPanel);
        }

        [Fact]
        public void OptionsSetScreenSizeIsAppliedAndPersisted()
        {
            _f.ToMainMenu().OnCommand(Point.Zero, WPP.CommandID.NewGame, null, null);   // the splash keeps its menu
            // A game is started as the Allies and its opening message closed, so MainMenu is
            // reached from a running game.
            _f.TopPanel.OnCommand(Point.Zero, WPP.CommandID.PlayAllies, null, null);
            _f.Frames(2);
            _f.CurState.ClosePanelStack();
            _f.CurState.OnCommand(Point.Zero, WPP.CommandID.MainMenu, null, null);
            var main = Assert.IsType<MainMenu>(_f.TopPanel);
            main.OnCommand(Point.Zero, WPP.CommandID.Options, null, null);
            var options = Assert.IsType<OptionsMenu>(_f.TopPanel);
            options.OnCommand(Point.Zero, WPP.CommandID.SetScreenSize, null, null);
            var sizes = Assert.IsType<SetScreenSizeMenu>(_f.TopPanel);
            // The finally block sets 1024 x 768 back and saves it, so the settings file isn't left
            // at 1280 x 960.
            try
            {
                sizes.OnCommand(Point.Zero, WPP.CommandID.Res1280x960, null, null);
                Assert.Equal(new Rectangle(0, 0, 1280, 960), _f.Game.ScreenRect);
                Assert.IsType<OptionsMenu>(_f.TopPanel);

                _f.Game.SaveUserSettings();
                // The saved settings are parsed back from UserSettings.xml with TagFactory and
                // must hold the new size.
                var saved = Assert.IsType<NORRIREL.Elements.UserSettings>(new TagFactory().Parse("UserSettings.xml"));
                Assert.Equal(WPP.DisplaySize.m1280x960, saved.PersistedDisplaySize);

                // ToMainMenu rebuilds the menu at the new size; its background and the state's
                // root display node are read through Priv.
                var back = Priv.Get<NORRIREL.Disp.DispNode>(_f.ToMainMenu(), "_menuBack");
                Assert.Equal(new Point(440, 211), back.DispRect.Location);     // centred for 1280 x 960
                Assert.Equal(_f.Game.ScreenRect, Priv.Get<NORRIREL.Disp.DispNode>(_f.CurState, "_rootDispNode").DispRect);
            }
            finally
            {
                _f.Game.SetDisplaySize(WPP.DisplaySize.m1024x768);
                _f.Game.SaveUserSettings();
            }
        }

        [Fact]
        public void OptionsSoundToggleCyclesFullOffQuiet()
        {
            var main = _f.ToMainMenu();
            main.OnCommand(Point.Zero, WPP.CommandID.Options, null, null);
            var options = Assert.IsType<OptionsMenu>(_f.TopPanel);
            // Starting at full, one toggle gives exactly 0 and the next a quiet level within 0.01
            // to 0.99.
            _f.Game.SoundLevel = 1.0f;
            options.OnCommand(Point.Zero, WPP.CommandID.SoundToggle, null, null);
            Assert.Equal(0.0f, _f.Game.SoundLevel);
            options.OnCommand(Point.Zero, WPP.CommandID.SoundToggle, null, null);
            Assert.InRange(_f.Game.SoundLevel, 0.01f, 0.99f);
            options.OnCommand(Point.Zero, WPP.CommandID.Back, null, null);
            Assert.IsType<MainMenu>(_f.TopPanel);
        }

        [Fact]
        public void CreditsOpenFromMainMenuAndClose()
        {
            var main = _f.ToMainMenu();
            main.OnCommand(Point.Zero, WPP.CommandID.ShowCredits, null, null);
            var credits = Assert.IsType<CreditsScreen>(_f.TopPanel);
            // Frames run while the credits show; Resume then returns to the main menu.
            _f.Frames(2);
            credits.OnCommand(Point.Zero, WPP.CommandID.Resume, null, null);
            Assert.IsType<MainMenu>(_f.TopPanel);
        }
    }
}
