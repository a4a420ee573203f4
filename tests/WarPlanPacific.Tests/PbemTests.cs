using System.IO;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Storage;
using NORRIREL;
using NORRIREL.Elements;
using NORRIREL.Engine;
using Xunit;

namespace WarPlanPacific.Tests
{
    [Collection("Game")]
    public class PbemTests
    {
        readonly GameFixture _f;
        public PbemTests(GameFixture f) { _f = f; }

        static string PbemFolder => Path.Combine(new StorageContainer("WarPlanPacific").Path, "PBEM");

        [Fact]
        public void PbemTurnIsSavedEncryptedListedAndLoadsForTheOtherSide()
        {
            _f.Game.StartNewPBEMGame(sides.Allies, null);
            _f.Frames(1);
            _f.Game.ActiveGame.ResolveTurn();
            _f.Frames(3);
            var save = Assert.IsType<SaveGamePanel>(_f.TopPanel);
            string[] before = Directory.Exists(PbemFolder) ? Directory.GetFiles(PbemFolder) : new string[0];
            save.OnCommand(Point.Zero, WPP.CommandID.SaveGame, null, null);
            Assert.Null(_f.Game.ActiveGame);
            Assert.IsType<PBEMSaveMsg>(_f.TopPanel);

            string saved = Assert.Single(Directory.GetFiles(PbemFolder).Except(before));
            string text = File.ReadAllText(saved);
            Assert.Contains("CipherValue", text);
            Assert.DoesNotContain("<location", text, System.StringComparison.OrdinalIgnoreCase);
            Assert.DoesNotContain("Hawaiian Is", text);

            var main = _f.ToMainMenu();
            main.OnCommand(Point.Zero, WPP.CommandID.NewGame, null, null);
            _f.TopPanel.OnCommand(Point.Zero, WPP.CommandID.PBEMPlay, null, null);
            _f.TopPanel.OnCommand(Point.Zero, WPP.CommandID.JoinGame, null, null);
            _f.Frames(3);
            var load = Assert.IsType<LoadGamePanel>(_f.TopPanel);
            var listed = Priv.Get<FileListPanel>(load, "_fileListPanel")._savedGames;
            SavedGameFile file = Assert.Single(listed, s => s._fullFilePath == saved);
            Assert.True(file._isEncrypted);

            load.OnCommand(Point.Zero, WPP.CommandID.SelectFile, file, null);
            _f.Frames(2);
            GameNode game = _f.Game.ActiveGame;
            Assert.NotNull(game);
            Assert.True(game.PBEM_Game);
            Assert.Equal(sides.Japan, game.PlayingSide);
            Assert.Equal(1, (int)game.PBEM_AlliedOrdersTurn);
        }

        [Fact]
        public void SavedGameGivenAsArgumentIsAutoloaded()
        {
            _f.Game.StartNewLocalGame(sides.Japan, null);
            string path = Path.Combine(_f.DataHome, "autoload.wpp");
            _f.Game.SaveCurrentGame(path);
            _f.ToMainMenu();

            Priv.Set(_f.Game, "_bAutosaving", false);   // as at start: no autosave waiting for the storage device
            _f.Game.autoLoadGamePath = path;
            _f.Game.autoloadingGame = true;
            _f.Game.RequestStorage(null);       // the storage request the splash screen makes at start
            _f.Frames(2);
            Assert.False(_f.Game.autoloadingGame);
            Assert.NotNull(_f.Game.ActiveGame);
            Assert.Equal(sides.Japan, _f.Game.ActiveGame.PlayingSide);
            Assert.IsType<MapBoard>(_f.CurState);
        }
    }
}
