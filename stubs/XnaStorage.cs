// Stand-in for XNA 2.0's Microsoft.Xna.Framework.Storage (absent from MonoGame): a StorageDevice that is always
// connected and StorageContainers that are plain folders, as XNA 2.0 made them on Windows
// (<Documents>\SavedGames\<game>\<title>\Player1); elsewhere under the user's local data folder.
using System;
using System.IO;
using System.Reflection;

namespace Microsoft.Xna.Framework.Storage
{
    public class StorageDevice
    {
        public bool IsConnected => true;
        public StorageContainer OpenContainer(string titleName) => new StorageContainer(titleName);
    }

    public class StorageContainer : IDisposable
    {
        public StorageContainer(string titleName)
        {
            string root = OperatingSystem.IsWindows()
                ? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
                : Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create);
            string game = Assembly.GetEntryAssembly()?.GetName().Name ?? "WarPlanPacific";
            Path = System.IO.Path.Combine(root, "SavedGames", game, titleName, "Player1");
            Directory.CreateDirectory(Path);
        }
        public string Path { get; }
        public void Dispose() { }
    }
}
