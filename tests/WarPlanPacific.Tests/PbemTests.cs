/*
 * Plays play-by-email turns through the menus: one side's turn is saved as an encrypted file in
 * the PBEM folder of the storage container, the other side loads it from New Game, PBEM, Load PBEM
 * Game, plays its turn with the battle boards answered by hand, and saves it back for a replay.
 * SaveThroughPanel finds the new file by comparing the folder before and after the save. Separate
 * tests cover a saved game given for autoload and a PBEM save that fails.
 */
using System.IO;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Storage;
using NORRIREL;
using NORRIREL.Disp;
using NORRIREL.Elements;
using NORRIREL.Engine;
using NORRIREL.Engine.Resolution;
using Xunit;

namespace WarPlanPacific.Tests
{
    [Collection("Game")]
    public class PbemTests
    {
        readonly GameFixture _f;
        public PbemTests(GameFixture f) { _f = f; }

        static string PbemFolder => Path.Combine(new StorageContainer("WarPlanPacific").Path, "PBEM");

        /// <summary>Saves the PBEM game through the save panel now open, under the new name it proposes; returns the file.</summary>
        string SaveThroughPanel()
        {
            var save = Assert.IsType<SaveGamePanel>(_f.TopPanel);
            // A missing folder counts as empty; the new save is then the one file not there
            // before.
            string[] before = Directory.Exists(PbemFolder) ? Directory.GetFiles(PbemFolder) : new string[0];
            var listed = Priv.Get<FileListPanel>(save, "_fileListPanel")._savedGames;
            // The first listed entry with no file yet is the new name the panel proposes; saving
            // closes the game and shows PBEMSaveMsg.
            save.OnCommand(Point.Zero, WPP.CommandID.SelectFile, listed.First(f => !File.Exists(f._fullFilePath)), null);
            Assert.Null(_f.Game.ActiveGame);
            Assert.IsType<PBEMSaveMsg>(_f.TopPanel);
            return Assert.Single(Directory.GetFiles(PbemFolder).Except(before));
        }

        /// <summary>Main menu, New Game, PBEM, Load PBEM Game: the file is listed, and a click loads it.</summary>
        GameNode LoadThroughPbemMenu(string file)
        {
            var main = _f.ToMainMenu();
            main.OnCommand(Point.Zero, WPP.CommandID.NewGame, null, null);
            _f.TopPanel.OnCommand(Point.Zero, WPP.CommandID.PBEMPlay, null, null);
            _f.TopPanel.OnCommand(Point.Zero, WPP.CommandID.JoinGame, null, null);
            _f.Frames(3);
            var load = Assert.IsType<LoadGamePanel>(_f.TopPanel);
            var listed = Priv.Get<FileListPanel>(load, "_fileListPanel")._savedGames;
            // The file must be listed exactly once and flagged as encrypted.
            SavedGameFile entry = Assert.Single(listed, s => s._fullFilePath == file);
            Assert.True(entry._isEncrypted);
            load.OnCommand(Point.Zero, WPP.CommandID.SelectFile, entry, null);
            _f.Frames(2);
            Assert.NotNull(_f.Game.ActiveGame);
            return _f.Game.ActiveGame;
        }

        [Fact]
        public void PbemTurnIsSavedEncryptedLoadedByTheOtherSideAndReplayed()
        {
            _f.Game.StartNewPBEMGame(sides.Allies, null);
            _f.Frames(1);
            _f.Game.ActiveGame.ResolveTurn();
            _f.Frames(3);
            string alliedOrders = SaveThroughPanel();
            string text = File.ReadAllText(alliedOrders);
            // An XML-encryption CipherValue and no readable location element or base name show the
            // game text is not stored in the clear.
            Assert.Contains("CipherValue", text);
            Assert.DoesNotContain("<location", text, System.StringComparison.OrdinalIgnoreCase);
            Assert.DoesNotContain("Hawaiian Is", text);

            GameNode game = LoadThroughPbemMenu(alliedOrders);
            Assert.True(game.PBEM_Game);
            Assert.Equal(sides.Japan, game.PlayingSide);
            // The file opens for Japan and carries the Allied orders for turn 1.
            Assert.Equal(1, (int)game.PBEM_AlliedOrdersTurn);

            // Japan's orders: Kido Butai raids Hawaii; the turn is fought on this side, then saved for the Allies
            Location hawaii = game.GetLocationList().GetLocationByName("Hawaiian Is");
            TaskForce kb = game.GetOOB(sides.Japan).taskForces.First(t => t.name == "Kido Butai");
            kb.destination = hawaii;
            kb.Mission = ShipGroup.MissionType.Raid;
            game.ResolveTurn();
            // Frames run until Japan's save panel opens, bounded at 20000; each frame confirms
            // PBEM messages and answers battle steps.
            for (int i = 0; i < 20000 && !(_f.TopPanel is SaveGamePanel); i++)
            {
                if (game.turn == 2 && Priv.Get<object>(_f.Game, "_curMode").ToString() == "Orders")
                    game.ResolveTurn();         // turn 1 fought and replayed here: Japan's orders for turn 2 go out
                // Nine frames in ten skip drawing to keep the loop quick.
                if (i % 10 != 0) _f.Game.SuppressDraw();
                _f.Game.RunOneFrame();
                if (_f.TopPanel is PBEM_Message msg)
                    msg.OnCommand(Point.Zero, WPP.CommandID.CofirmYes, null, null);
                // With a replay running and nothing over the board, Launch is sent while GoButton
                // shows and SkipAnimation otherwise; anything else goes to the fixture's answer
                // for the current step.
                if (game.CurReplay != null && _f.CurState is BattleBoard board && _f.TopPanel == null)
                    board.OnCommand(Point.Zero, Priv.Get<DispNode>(board, "GoButton").IsVisible
                        ? WPP.CommandID.Launch : WPP.CommandID.SkipAnimation, null, null);      // Japan's own replay
                else
                    _f.AnswerBattleBoard(Priv.Get<ResolutionStep>(game, "_curStep"));
            }
            string japaneseTurn = SaveThroughPanel();

            game = LoadThroughPbemMenu(japaneseTurn);
            Assert.Equal(sides.Allies, game.PlayingSide);
            // Loaded by the Allies, the game carries the replay list and starts in Replay mode;
            // confirming the PBEM message ends the wait to start.
            Assert.True(game.HasPBEMReplayList);
            Assert.Equal("Replay", Priv.Get<object>(_f.Game, "_curMode").ToString());
            _f.Frames(1);
            var showResults = Assert.IsType<PBEM_Message>(_f.TopPanel);
            showResults.OnCommand(Point.Zero, WPP.CommandID.CofirmYes, null, null);
            Assert.False(_f.Game.WaitingToStartPBEM);
        }

        [Fact]
        public void SavedGameGivenAsArgumentIsAutoloaded()
        {
            _f.Game.StartNewLocalGame(sides.Japan, null);
            string path = Path.Combine(_f.DataHome, "autoload.wpp");
            _f.Game.SaveCurrentGame(path);
            _f.ToMainMenu();

            Priv.Set(_f.Game, "_bAutosaving", false);   // as at start: no autosave waiting for the storage device
            // The path and flag set here are acted on once the storage request completes.
            _f.Game.autoLoadGamePath = path;
            _f.Game.autoloadingGame = true;
            _f.Game.RequestStorage(null);       // the storage request the splash screen makes at start
            _f.Frames(2);
            // Autoload clears its flag and leaves the saved game running as Japan on the map.
            Assert.False(_f.Game.autoloadingGame);
            Assert.NotNull(_f.Game.ActiveGame);
            Assert.Equal(sides.Japan, _f.Game.ActiveGame.PlayingSide);
            Assert.IsType<MapBoard>(_f.CurState);
        }

        [Fact]
        public void PbemSaveThatFailsKeepsTheGameForTheSameSide()
        {
            _f.Game.StartNewPBEMGame(sides.Allies, null);
            _f.Frames(1);
            GameNode game = _f.Game.ActiveGame;
            _f.Game.SavePBEMGame();
            // The save path points into a folder that doesn't exist, so the save fails; the game
            // must stay active, still openable by the Allies, with the error box on top.
            _f.Game.SaveCurrentGame(Path.Combine(_f.DataHome, "no such folder", "turn.wpp"));
            Assert.Same(game, _f.Game.ActiveGame);
            Assert.Equal(sides.Allies, game.PBEM_SideCanOpen);
            Assert.Equal("Error Saving Game!", Assert.IsType<MessageBoxPanel>(_f.TopPanel)._MsgBoxTitle);
        }
    }
}
