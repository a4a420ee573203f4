// Stand-in for XNA 2.0's Microsoft.Xna.Framework.GamerServices.Guide storage selector (absent from MonoGame):
// like XNA 2.0 on Windows it completes at once, without UI, with the one storage device.
using System;
using System.Threading.Tasks;
using Microsoft.Xna.Framework.Storage;

namespace Microsoft.Xna.Framework.GamerServices
{
    public static class Guide
    {
        public static IAsyncResult BeginShowStorageDeviceSelector(PlayerIndex player, AsyncCallback callback, object state)
        {
            var done = new TaskCompletionSource<StorageDevice>(state);
            done.SetResult(new StorageDevice());
            callback?.Invoke(done.Task);
            return done.Task;
        }

        public static StorageDevice EndShowStorageDeviceSelector(IAsyncResult result) => ((Task<StorageDevice>)result).Result;
    }
}
