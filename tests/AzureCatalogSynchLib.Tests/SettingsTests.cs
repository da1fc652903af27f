using SettingsHelper;
using System.IO;
using System.Threading;
using Xunit;

namespace AzureCatalogSynchLib.Tests
{
    [Collection("Settings file")]
    public class SettingsTests
    {
        [Fact]
        public void WritingTheSettingsFileRaisesFileChangedAndLoadReadsTheNewValues()
        {
            File.Delete(Settings.FilePath);
            Assert.Null(Settings.Load());

            var changed = new ManualResetEventSlim();
            var persistence = new FilePersistence();
            persistence.FileChanged += (sender, e) => changed.Set();
            File.WriteAllText(Settings.FilePath, "{ \"SynchInterval\": 1234, \"ContactFields\": { \"mail\": 1 } }");
            try
            {
                Assert.True(changed.Wait(10000));
                var settings = Settings.Load();
                Assert.Equal(1234, settings.SynchInterval);
                Assert.Equal(new[] { "mail" }, settings.ContactFields.Keys);
            }
            finally
            {
                File.Delete(Settings.FilePath);
            }
        }
    }
}
