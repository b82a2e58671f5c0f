using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.ServiceModel;
using System.Threading;
using Assemblies;
using Decryption;
using EmbeddedLicensing;
using LicenseAccess;
using LicenseCore;
using LicenseRuntime;
using LicenseServer;
using Messaging;
using Xunit;
using Status = LicenseStatus.LicenseStatus;

namespace MainWPF.Tests
{
    /// <summary>
    /// These tests change shared statics, so the steps within each test run in the order shown.
    /// </summary>
    public class LicenseSessionTests
    {
        private readonly LicenseManager2 license = LicenseHandler.GetLicense();

        [Fact]
        public void LicenseTextRoundTripsWithItsLineBreaks()
        {
            license.WriteLicenseText("first line\r\nsecond line");

            Assert.Equal("first line\r\nsecond line", license.ReadLicenseText());
            // The file path comes from the last activation code. The text is stored encrypted, so
            // its words never appear in the file.
            string file = EmbeddedLicenseProvider.hRNxJ6yXs9((string)EmbeddedLicenseProvider.LastActivationCode);
            Assert.DoesNotContain("first line", File.ReadAllText(file));
        }

        [Fact]
        public void UnreadableLicenseTextStartsAnew()
        {
            string code = EmbeddedLicenseProvider.GenerateActivationCode(true);
            string file = EmbeddedLicenseProvider.hRNxJ6yXs9(code);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            // These are bytes encrypted with the right code that are not license text. Reading
            // them gives an empty text and deletes the file.
            File.WriteAllBytes(file, CipherFacade.DecryptWithKey(code, new byte[] { 0xFF, 0xFE }));

            Assert.Equal("", license.ReadLicenseText());
            Assert.False(File.Exists(file));
        }

        [Fact]
        public void DeactivationGivesACodePerHardwareIdAndStatusDeactivated()
        {
            string code = ReflectiveMessenger.FetchDefaultValue();
            Assert.NotEmpty(code);
            // Without an activated license the status is Deactivated, yet a deactivation code is
            // still produced.
            Assert.Equal(Status.Deactivated, LicenseAccessor.GetStatus());

            string system = ReflectiveMessenger.BuildRequestTag(true, false, false, false, false, false);
            string none = ReflectiveMessenger.BuildRequestTag(false, false, false, false, false, false);
            Assert.NotEqual(system, none);
            Assert.NotEqual(code, system);
        }

        [Fact]
        public void IsValidEntryRefusesCodesNotSignedForThisLicense()
        {
            byte[] loaded = LicenseRuntimeTests.Forged("ProductKey=P", new byte[128]);
            // The bound code carries the hash of exactly these loaded bytes, so it fails only on
            // its zero signature.
            EmbeddedLicenseProvider.p6rIhx7uVB = loaded;
            string boundCode = Convert.ToBase64String(LicenseRuntimeTests.Forged("License=" + Convert.ToBase64String(CryptoProvider.StringTable.ComputeHash(loaded)), new byte[128]));
            Status before = LicenseAccessor.GetStatus();

            Assert.False(ReflectiveMessenger.IsValidEntry("{0000-made-up-code}"));
            Assert.False(ReflectiveMessenger.IsValidEntry(boundCode));
            // A refused entry must leave the status as it was.
            Assert.Equal(before, LicenseAccessor.GetStatus());
        }

        private static string LoopbackAddress()
        {
            // Port 0 lets the system pick a free port. After Stop, nothing listens there unless a
            // RefusingLicenseServer is started on it.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return "http://127.0.0.1:" + port + "/license";
        }

        // A session with a zero timeout, whose validator shows no message and does not close the program.
        private static EmbeddedLicenseProvider.ChannelSession Session(string address)
        {
            ChannelFactory<IPayloadTransformService> factory = new ChannelFactory<IPayloadTransformService>(new BasicHttpBinding(), new EndpointAddress(address));
            return new EmbeddedLicenseProvider.ChannelSession(1, new byte[16], Guid.NewGuid(), 0, "", 1000, new EmbeddedLicenseProvider.LicenseValidator(""), factory.CreateChannel(), factory);
        }

        private static void SetConnectionHandler(LicenseHandler.ConnectionEventHandler handler)
        {
            // The field is private and static. Reflection sets it so that connection events reach
            // the test.
            typeof(LicenseHandler).GetField("connectionHandler", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, handler);
        }

        private void StartInHddSession()
        {
            // The license is set to a Licensed HDD session with no refresh timer, so a lost
            // connection shows as a status change and a new timer.
            license.statusOverride = false;
            license.SetSession(AssemblyLocation.HDD);
            license.SetFallbackStatus(Status.Licensed);
            LicenseHandler.RefreshTimer = null;
            // Time passes after the session was created, beyond its zero timeout.
            Thread.Sleep(20);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void ChannelSessionLosesTheConnectionAfterItsTimeout(bool serverRefuses)
        {
            string address = LoopbackAddress();
            // Both a refusing server and no server at all must end in ConnectionLost.
            RefusingLicenseServer server = serverRefuses ? new RefusingLicenseServer(address) : null;
            List<string> raised = new List<string>();
            SetConnectionHandler(raised.Add);
            try
            {
                EmbeddedLicenseProvider.ChannelSession session = Session(address);
                StartInHddSession();

                session.SendMessage(null);

                Assert.Equal(Status.ConnectionLost, license.GetFallbackStatus());
                // The handler is raised exactly once, with this session's id.
                Assert.Equal(new[] { session.SessionId }, raised);
                Assert.NotNull(LicenseHandler.RefreshTimer);
            }
            finally
            {
                // It is reset so that later tests don't write into this list.
                SetConnectionHandler(null);
                if (server != null)
                {
                    server.Dispose();
                }
            }
        }

        [Fact]
        public void ValidationSessionLosesTheConnectionAfterItsTimeout()
        {
            EmbeddedLicenseProvider.ValidationSession session = new EmbeddedLicenseProvider.ValidationSession(1, new byte[16], Guid.NewGuid(), 0, "server", 1000, new EmbeddedLicenseProvider.LicenseValidator(""));
            // This timer never fires, so the test calls OnHeartbeatTimer itself. The call must
            // dispose of the timer and clear it.
            session.HeartbeatTimer = new Timer(state => { }, null, Timeout.Infinite, Timeout.Infinite);
            EmbeddedLicenseProvider.ValidationSession.ActiveSession = session;
            StartInHddSession();

            session.OnHeartbeatTimer(null);

            Assert.Equal(Status.ConnectionLost, license.GetFallbackStatus());
            Assert.Null(session.HeartbeatTimer);
            Assert.Null(EmbeddedLicenseProvider.ValidationSession.ActiveSession);
            Assert.NotNull(LicenseHandler.RefreshTimer);
        }

        [Fact]
        public void SessionRegistryActsOnTheSessions()
        {
            // It starts from an empty registry, since sessions from other tests may remain.
            EmbeddedLicenseProvider.ChannelSession.DisposeAllSessions();
            EmbeddedLicenseProvider.ChannelSession first = Session(LoopbackAddress());
            EmbeddedLicenseProvider.ChannelSession second = Session(LoopbackAddress());
            first.PollTimer = new Timer(state => { }, null, Timeout.Infinite, Timeout.Infinite);

            EmbeddedLicenseProvider.ChannelSession.AddSession(first.SessionId, first);
            EmbeddedLicenseProvider.ChannelSession.AddSession(second.SessionId, second);
            Assert.Equal(2, EmbeddedLicenseProvider.ChannelSession.SessionCount());

            EmbeddedLicenseProvider.ChannelSession.StopTimer(first.SessionId);
            Assert.Null(first.PollTimer);

            EmbeddedLicenseProvider.ChannelSession.RemoveSession(first.SessionId);
            Assert.Equal(1, EmbeddedLicenseProvider.ChannelSession.SessionCount());

            EmbeddedLicenseProvider.ChannelSession.DisposeAllSessions();
            Assert.Equal(0, EmbeddedLicenseProvider.ChannelSession.SessionCount());
        }
    }
}
