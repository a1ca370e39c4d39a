using Xunit;

namespace RF4.Tests
{
    [Collection("server")]
    public class HotkeyJobsATests : IClassFixture<StubServer>
    {
        private readonly StubServer _server;

        public HotkeyJobsATests(StubServer server)
        {
            _server = server;
        }

        [Fact]
        public void F9_ClearsAndRestoresAvatars_BuiltFromCustomObj()
        {
            GameRun tester = GameRun.Install("Tester");
            GameRun other = GameRun.Install("Other");
            // The launcher's models\player.obj is a Windows path; the test points at the same file plainly.
            Directory.CreateDirectory(Path.Combine(tester.ModDir, "models"));
            File.WriteAllText(Path.Combine(tester.ModDir, "models", "player.obj"), "v 0 0 0\nv 0.5 0 0\nv 0 1.8 0\nf 1 2 3\n");
            tester.SetConfig("custom_obj_path", "models/player.obj");

            tester.Start("520 print\n540 down F9\n545 up F9\n570 print\n600 down F9\n605 up F9\n", _server.PemPath, "--frames", "700", "--fixed-step");
            other.Start("", _server.PemPath, "--frames", "700", "--fixed-step");
            string output = tester.WaitForEnd();
            other.WaitForEnd();

            string[] scenes = output.Split("RF4GameStub: scene ");
            Assert.Contains("Loaded custom OBJ", tester.ModLog);
            Assert.Contains("CustomModel active=True", scenes[1]);
            Assert.DoesNotContain("RF4MP_Player_", scenes[2]);
            Assert.Contains("CustomModel active=True", scenes[3]);
        }

        [Fact]
        public void F3_RequestToLockedDriver_AcceptedWithAltY_SeatsPassengerOnBoat_AltKRemoves()
        {
            GameRun driver = GameRun.Install("Driver");
            GameRun rider = GameRun.Install("Rider");
            // The same moored boat in both scenes. The driver takes its helm and locks it (Alt+L); the
            // rider's F3 request is rejected (Alt+N, which blocks the rider for 15 s), the next one
            // accepted (Alt+Y). The rider sits and stands (Alt+S), walks the deck with W, and is put
            // ashore by Alt+K.
            const string boat = "10 boat aluboat_01 4 0 6\n";
            driver.Start(boat + "10 drive\n480 down ALT\n482 down L\n486 up L\n600 down N\n604 up N\n1620 down Y\n1624 up Y\n1880 down K\n1884 up K\n1886 up ALT\n",
                _server.PemPath, "--frames", "1960", "--fixed-step");
            rider.Start(boat + "540 down F3\n545 up F3\n1560 down F3\n1565 up F3\n1680 down ALT\n1682 down S\n1684 up S\n1720 down S\n1722 up S\n1724 up ALT\n" +
                "1740 down W\n1800 up W\n1820 print\n", _server.PemPath, "--frames", "1960", "--fixed-step");
            driver.WaitForEnd();
            string[] scenes = rider.WaitForEnd().Split("RF4GameStub: scene ");

            Assert.Contains("[BoatControl] Rejected request from 'Rider'", driver.ModLog);
            Assert.Contains("[BoatControl] Accepted request from 'Rider'", driver.ModLog);
            Assert.Contains("[BoatPassenger] Boarded boat of 'Driver'", rider.ModLog);
            // On the driver's boat (the clone at 4,6; the pier boat under it hidden), 0.8 m forward of
            // the standing spot, where the deck ends.
            Assert.Matches(@"\n  Player active=True pos=\(4\.00, -?0\.0\d, 7\.25\) parent=-", scenes[1]);
            Assert.Contains("aluboat_01(Clone) active=True pos=(4.00,", scenes[1]);
            Assert.Contains("aluboat_01 active=False", scenes[1]);
            Assert.Contains("Вы присели в лодке", scenes[1]);
            Assert.Contains("[BoatPassenger] Disembarked (boat): Хозяин лодки Driver высадил вас", rider.ModLog);
            Assert.Contains("\n  Player active=True pos=(4.00, 0.65, 7.25) parent=-", scenes[2]);
        }
    }
}
