using Xunit;

namespace RF4.Tests
{
    [Collection("server")]
    public class AvatarAndPassengerTests : IClassFixture<StubServer>
    {
        private readonly StubServer _server;

        public AvatarAndPassengerTests(StubServer server)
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

        [Fact]
        public void F11_InvitesAboardALockedBoat_PutsThePassengerAshore_AndSwitchesTheMarkBuoys()
        {
            GameRun driver = GameRun.Install("Captain");
            GameRun guest = GameRun.Install("Guest");
            // The driver locks the boat (Alt+L) and, in F11's «Радио и Гаджеты» (two tabs left of
            // «Статус»), takes the invitation row four below the first. The guest's F3 boards at once;
            // the same row then puts the guest ashore. Ashore, the guest marks a spot (Ctrl+R) and
            // switches the buoys off and on with the first row of «Метки» (one tab left).
            const string boat = "10 boat aluboat_01 4 0 6\n";
            driver.Start(boat + "10 drive\n480 down ALT\n482 down L\n486 up L\n488 up ALT\n" +
                Keys(560, "F11", "LEFT", "LEFT", "DOWN", "DOWN", "DOWN", "DOWN", "RETURN") + "760 print\n" + Keys(780, "RETURN"),
                _server.PemPath, "--frames", "1200", "--fixed-step");
            guest.Start(boat + Keys(660, "F3") + "900 move 12 0.5 7\n920 down CTRL\n922 down R\n926 up R\n928 up CTRL\n980 print\n" +
                Keys(1000, "F11", "LEFT", "RETURN") + "1040 print\n" + Keys(1060, "RETURN") + "1100 print\n",
                _server.PemPath, "--frames", "1200", "--fixed-step");
            string menu = driver.WaitForEnd().Split("RF4GameStub: scene ")[1];
            string[] scenes = guest.WaitForEnd().Split("RF4GameStub: scene ");

            Assert.Contains("[BoatControl] Invited 'Guest'", driver.ModLog);
            Assert.Contains("[BoatPassenger] Boarded boat of 'Captain'", guest.ModLog);
            Assert.DoesNotContain("Sent boarding request", guest.ModLog);
            Assert.Contains("> [Высадить с борта: Guest]", menu);
            Assert.Contains("[BoatPassenger] Disembarked (boat): Хозяин лодки Captain высадил вас", guest.ModLog);
            Assert.Contains("RF4MP_Mark_", scenes[1]);
            Assert.Contains("> 3D-буи меток: ВЫКЛ", scenes[2]);
            Assert.DoesNotContain("RF4MP_Mark_", scenes[2]);
            Assert.Contains("RF4MP_Mark_", scenes[3]);
        }

        /// <summary>Script lines pressing each key in turn, 6 frames apart, from frame f.</summary>
        private static string Keys(int f, params string[] keys) =>
            string.Concat(keys.Select((k, i) => $"{f + 6 * i} down {k}\n{f + 6 * i + 2} up {k}\n"));
    }
}
