/*
 * Round-trips one registration through MemMap's shared memory: add it, read it back by window
 * handle, remove it, and read again to confirm it is gone.
 */
using CaltetiaCtrls;
using Xunit;

namespace Tests
{
    public class MemMapTests
    {
        [Fact]
        public void AddedModuleIsReadBackAndGoneAfterRemove()
        {
            // As in the viewer's close handler, the list is read before it is changed, so
            // registrations from other processes are kept.
            MemMap.ReadAppList();
            Assert.True(MemMap.AddMmfApp(new MmfApp(0x1234, "usp", "usp - COM1")));
            // ReadAppList refills the list from the shared memory, so these are read-back copies.
            var app = Assert.Single(MemMap.ReadAppList(), x => x.AppHwnd == 0x1234);
            Assert.Equal("usp", app.AppName);
            Assert.Equal("usp - COM1", app.AppText);
            Assert.True(MemMap.RemoveMmfApp(0x1234));
            Assert.DoesNotContain(MemMap.ReadAppList(), x => x.AppHwnd == 0x1234);
        }
    }
}
