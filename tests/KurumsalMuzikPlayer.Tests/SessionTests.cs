/*
 * Integration tests of Session's login flow against the test server: refusals, a login that lands
 * on the expired screen, the start check of a saved device, logout, and a device the server no
 * longer knows. A saved device lives in cihaz.bin under the data folder, and the tests treat that
 * file's presence as the sign of a stored login. Clock.ServiceEndsAt and the play gate are checked
 * alongside, since a login sets them.
 */
using System.IO;
using Calsalor.Core;
using KurumsalMuzikPlayer.Engine;
using Xunit;

namespace KurumsalMuzikPlayer.Tests
{
    public class SessionTests
    {
        static string DeviceFile => Path.Combine(TestData.DataDir, "cihaz.bin");

        /// <summary>
        /// Logs in with the known account and branch, and asserts success.
        /// </summary>
        static Session SignedIn()
        {
            var s = new Session();
            var r = s.LoginAsync("magaza", "sifre123", "Kadıköy").Result;
            Assert.True((bool)r["ok"]);
            return s;
        }

        [Fact]
        public void Login_refusals_keep_the_login_screen()
        {
            TestData.Fresh();
            TestData.Server();
            var s = new Session();
            // A wrong password gives the exact message, and an unknown branch (Moda) names the
            // missing branch. The screen stays Login throughout.
            var wrong = s.LoginAsync("magaza", "yanlis", "Kadıköy").Result;
            Assert.False((bool)wrong["ok"]);
            Assert.Equal("Kullanıcı adı ya da şifre hatalı.", (string)wrong["error"]);
            Assert.Contains("şube yok", (string)s.LoginAsync("magaza", "sifre123", "Moda").Result["error"]);
            Assert.Equal(Session.Screen.Login, s.Current);

            // With the server stopped, login fails as unreachable and writes no device file. The
            // server is started again for later tests.
            TestData.StopServer();
            var down = s.LoginAsync("magaza", "sifre123", "Kadıköy").Result;
            Assert.StartsWith("Sunucuya ulaşılamadı", (string)down["error"]);
            Assert.False(File.Exists(DeviceFile));
            TestData.Server();
        }

        [Fact]
        public void Login_ends_on_the_expired_screen_with_the_branch()
        {
            TestData.Fresh();
            TestData.Server();
            Session.Screen? raised = null;
            var s = new Session();
            s.ScreenChanged += screen => raised = screen;
            // The account's service has ended, so a successful login raises the Expired screen and
            // leaves the play gate closed. Describe still carries the account name, branch code,
            // service end and online flag.
            Assert.True((bool)s.LoginAsync("magaza", "sifre123", "Kadıköy").Result["ok"]);
            Assert.Equal(Session.Screen.Expired, raised);
            var d = s.Describe();
            Assert.Equal("expired", (string)d["screen"]);
            Assert.Equal("Örnek Mağazacılık", (string)d["account"]);
            Assert.Equal("KDK-01", (string)d["code"]);
            Assert.NotNull((string)d["serviceEnds"]);
            Assert.True((bool)d["online"]);
            Assert.True(File.Exists(DeviceFile));
            Assert.False(Clock.PlayGate(out _));
        }

        [Fact]
        public void A_saved_device_is_checked_at_start_and_stays_expired()
        {
            TestData.Fresh();
            TestData.Server();
            SignedIn();
            // A new Session reads the saved device on Start and checks it with the server. It
            // stays expired, online, and with the branch restored.
            var restarted = new Session();
            restarted.Start();
            Assert.True(TestData.WaitFor(() => restarted.Current == Session.Screen.Expired && (bool)restarted.Describe()["online"], 10000));
            Assert.Equal("Kadıköy", (string)restarted.Describe()["branch"]);
        }

        [Fact]
        public void Logout_returns_to_login_and_forgets_the_device()
        {
            TestData.Fresh();
            TestData.Server();
            var s = SignedIn();
            // Logout removes the device file and clears ServiceEndsAt, so a closed gate no longer
            // depends on an end time.
            s.Logout();
            Assert.Equal(Session.Screen.Login, s.Current);
            Assert.StartsWith("Çıkış yapıldı", (string)s.Describe()["notice"]);
            Assert.False(File.Exists(DeviceFile));
            Assert.Null(Clock.ServiceEndsAt);
        }

        [Fact]
        public void A_device_the_server_forgot_is_removed_at_the_start_check()
        {
            TestData.Fresh();
            TestData.Server();
            SignedIn();
            // After a server restart the saved device is unknown to it. The start check returns to
            // Login with that notice and deletes cihaz.bin.
            TestData.RestartServer();
            var restarted = new Session();
            restarted.Start();
            Assert.True(TestData.WaitFor(() => restarted.Current == Session.Screen.Login, 10000));
            Assert.Equal("Bu cihaz tanınmıyor. Yeniden giriş yapın.", (string)restarted.Describe()["notice"]);
            Assert.False(File.Exists(DeviceFile));
        }
    }
}
