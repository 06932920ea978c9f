using FIOSender;
using Xunit;

namespace FIOSender.Tests
{
    [Collection("Fio")]
    public class ErrorPathTests
    {
        [Fact]
        public void SendPostWithMissingFileReturnsCzechMessage()
        {
            string response, statusCode;
            Assert.False(new IBFMainLib().SendPost("no-such-orders.xml", "xml", "t", out response, out statusCode));
            Assert.Equal("Soubor s příkazem k úhradě nebyl nalezen", response);
            Assert.Equal(string.Empty, statusCode);
        }

        [Fact]
        public void SendGetAddressWithNothingListeningFails()
        {
            string response, statusCode;
            // FreePort hands back a loopback port it has just released, so nothing answers.
            Assert.False(new IBFMainLib().SendGetAddress("http://127.0.0.1:" + FioApiFixture.FreePort() + "/", out response, out statusCode));
            Assert.Equal(string.Empty, statusCode);
            Assert.NotEmpty(response);
        }
    }
}
