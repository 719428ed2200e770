/*
 * Checks that both setting and removing a secret in SecretStorage send $onDidChangePassword for
 * its key to the recording host, and that the removed key then reads back as null.
 */
using PriteDor.Extension.MainThread;
using Xunit;

namespace PriteDor.Tests.MainThread
{
    public class SecretStorageTests
    {
        [Fact]
        public void DeletingASecretTellsTheHost()
        {
            using (var host = new RecordingHost())
            {
                SecretStorage.Instance.Set("test-secret", "v");
                SecretStorage.Instance.Remove("test-secret");

                var sent = "ExtHostSecretState.$onDidChangePassword test-secret";
                Assert.Equal(new[] { sent, sent }, host.Sent.ConvertAll(r => r.name + " " + r.args[0]));
                Assert.Null(SecretStorage.Instance.Get("test-secret"));
            }
        }
    }
}
