using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using NORRIREL;
using NORRIREL.Engine;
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
            splash.OnKeyDown(new GameTime(), Keys.Enter, new KeyboardState(Keys.Enter), new MouseState(), new GamePadState());
            _f.Frames(2);
            var main = Assert.IsType<MainMenu>(_f.TopPanel);

            main.OnCommand(Point.Zero, WPP.CommandID.NewGame, null, null);
            _f.Frames(1);
            Assert.IsType<NewGameMenu>(_f.TopPanel);
        }
    }
}
