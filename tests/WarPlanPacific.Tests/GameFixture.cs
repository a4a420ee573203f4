using System;
using System.IO;
using NORRIREL;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WarPlanPacific.Tests
{
    /// <summary>One game window for the whole run (SDL allows one), started as Program.Main starts it,
    /// with its saved-games folder in a fresh temporary folder.</summary>
    public sealed class GameFixture : IDisposable
    {
        public WPP Game { get; }
        public string DataHome { get; }

        public GameFixture()
        {
            DataHome = Path.Combine(Path.GetTempPath(), "wpp-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(DataHome);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataHome);
            Environment.CurrentDirectory = AppContext.BaseDirectory;
            Game = new WPP("");
            Game.RunOneFrame();
        }

        /// <summary>Runs the game loop for n frames.</summary>
        public void Frames(int n)
        {
            for (int i = 0; i < n; i++) Game.RunOneFrame();
        }

        public void Dispose()
        {
            Game.Dispose();
            try { Directory.Delete(DataHome, true); } catch (IOException) { }
        }
    }

    [CollectionDefinition("Game")]
    public class GameCollection : ICollectionFixture<GameFixture> { }
}
