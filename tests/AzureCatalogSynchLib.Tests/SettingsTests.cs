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
        public void WritingOrMovingOverTheSettingsFileRaisesFileChangedAndLoadReadsTheNewValues()
        {
            File.Delete(Settings.FilePath);
            Assert.Null(Settings.Load());

            var tempFile = Settings.FilePath + ".tmp";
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

                // Replaced by a rename, as sed -i, mv and editors that save through a temporary file do;
                // the pause lets the write's last events pass, so only the rename can set the signal
                Thread.Sleep(1000);
                changed.Reset();
                File.WriteAllText(tempFile, "{ \"SynchInterval\": 5678 }");
                File.Replace(tempFile, Settings.FilePath, null);
                Assert.True(changed.Wait(10000));
                Assert.Equal(5678, Settings.Load().SynchInterval);
            }
            finally
            {
                File.Delete(Settings.FilePath);
                File.Delete(tempFile);
            }
        }
    }
}
