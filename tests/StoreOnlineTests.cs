using Xunit;

namespace ObvoRia.Tests
{
    public class StoreOnlineTests
    {
        // Avatars load only from the image hosts Live.AvatarRe accepts; anything else is refused
        // before a request is made.
        [Theory]
        [InlineData("https://example.com/avatar.png")]
        [InlineData("http://p16-sign.tiktokcdn.com/avatar.png")]
        public void AvatarBytesRefusesUrlsOutsideTheAvatarHosts(string url)
        {
            var ex = Assert.IsType<AuthException>(Record.Exception(() => { new StoreOnline(null).AvatarBytes(url); }));
            Assert.Equal("bad_input", ex.Code);
        }
    }
}
