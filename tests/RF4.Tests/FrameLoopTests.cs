using System.Globalization;
using System.Text.RegularExpressions;
using Xunit;

namespace RF4.Tests
{
    /// <summary>The mod's per-frame loop in the game stand-in, read from the scenes it prints.</summary>
    internal static class PrintedScene
    {
        /// <summary>The scene a run printed at frame (a script "print" or its end).</summary>
        public static string At(string output, int frame) => output.Split("RF4GameStub: scene ")
            .Single(s => s.StartsWith($"at frame {frame} ", StringComparison.Ordinal) || s.Contains($" after {frame} frames", StringComparison.Ordinal));

        /// <summary>World position of the active object named name, or null when there is none.</summary>
        public static float[] Pos(string scene, string name)
        {
            Match m = Regex.Match(scene, "^  " + Regex.Escape(name) + @" active=True pos=\(([^)]*)\)", RegexOptions.Multiline);
            return m.Success ? m.Groups[1].Value.Split(", ").Select(v => float.Parse(v, CultureInfo.InvariantCulture)).ToArray() : null;
        }

        /// <summary>The root object name of run's avatar in the other players' scenes.</summary>
        public static string Avatar(GameRun run) => "RF4MP_Player_" + Regex.Match(run.ModLog, @"\(id=(\w+),").Groups[1].Value;
    }

    [Collection("appdata")]
    public class FrameLoopBotTests
    {
        [Fact]
        public void F8_ShowsTestBotInFrontOfPlayer_AndF8AgainRemovesIt()
        {
            string output = GameRun.Install("Tester")
                .Start("480 down F8\n485 up F8\n600 print\n660 down F8\n665 up F8\n", null, "--frames", "700", "--fixed-step").WaitForEnd();

            // The player stands at the origin facing +Z; the bot walks a 1.5 m circle 3.5 m ahead.
            float[] bot = PrintedScene.Pos(PrintedScene.At(output, 600), "RF4MP_Player___local_test_bot__");
            Assert.True(bot != null && bot[1] == 0.5f && bot[2] > 1.9f && bot[2] < 5.1f && Math.Abs(bot[0]) < 1.6f, output);
            Assert.DoesNotContain("local_test_bot", PrintedScene.At(output, 700));
        }
    }

    [Collection("server")]
    public class FrameLoopRelayTests : IClassFixture<StubServer>
    {
        private readonly StubServer _server;

        public FrameLoopRelayTests(StubServer server)
        {
            _server = server;
        }

        [Fact]
        public void Avatars_AppearFollowAndGo_WhenPlayersMoveChangeSceneAndLeave()
        {
            GameRun a = GameRun.Install("Alice").Start("540 print\n600 move 3 0.5 4\n900 print\n1200 print\n", _server.PemPath, "--frames", "1800", "--fixed-step");
            GameRun b = GameRun.Install("Bob").Start("540 print\n600 move -2 0.5 5\n900 print\n960 scene river_stub\n1230 scene lake_stub\n1560 print\n",
                _server.PemPath, "--frames", "2100", "--fixed-step");
            string outA = a.WaitForEnd(), outB = b.WaitForEnd();
            string avatarA = PrintedScene.Avatar(a), avatarB = PrintedScene.Avatar(b);

            Assert.Equal(new[] { 0f, 0.5f, 0f }, PrintedScene.Pos(PrintedScene.At(outA, 540), avatarB));
            Assert.Equal(new[] { 0f, 0.5f, 0f }, PrintedScene.Pos(PrintedScene.At(outB, 540), avatarA));
            Assert.Equal(new[] { -2f, 0.5f, 5f }, PrintedScene.Pos(PrintedScene.At(outA, 900), avatarB));
            Assert.Equal(new[] { 3f, 0.5f, 4f }, PrintedScene.Pos(PrintedScene.At(outB, 900), avatarA));
            // Bob went to another scene, came back and saw Alice again; then Alice's game ended.
            Assert.DoesNotContain(avatarB, PrintedScene.At(outA, 1200));
            Assert.Equal(new[] { 3f, 0.5f, 4f }, PrintedScene.Pos(PrintedScene.At(outB, 1560), avatarA));
            Assert.DoesNotContain(avatarA, PrintedScene.At(outB, 2100));
        }

        [Fact]
        public void F6_HeldKeepnetFish_ShowsInFrontOfHolderOnBothSides_AndF7StowsIt()
        {
            GameRun a = GameRun.Install("Alice").Start("480 down F6\n485 up F6\n780 print\n840 down F7\n845 up F7\n", _server.PemPath, "--frames", "1080", "--fixed-step");
            GameRun b = GameRun.Install("Bob").Start("300 move 0 0.5 6\n780 print\n", _server.PemPath, "--frames", "1080", "--fixed-step");
            string outA = a.WaitForEnd(), outB = b.WaitForEnd();

            // The first keepnet sample is held before Alice's camera (eye at 2.15 m, facing +Z) and
            // in her avatar's hands at Bob's, loaded by the fish key her packets carry.
            Assert.Contains("Holding keepnet fish #1/3: 'g_tench_m'", a.ModLog);
            float[] held = PrintedScene.Pos(PrintedScene.At(outA, 780), "g_tench_m(Clone)");
            Assert.True(held != null && held[2] > 0.5f && held[2] < 1f && held[1] > 1.7f && held[1] < 2.15f, outA);
            string seen = PrintedScene.At(outB, 780);
            float[] remote = PrintedScene.Pos(seen, "g_tench_m(Clone)");
            Assert.True(PrintedScene.Pos(seen, PrintedScene.Avatar(a)) != null && remote != null && remote[2] > 0.1f && remote[2] < 0.6f && remote[1] > 1.4f && remote[1] < 2f, outB);
            Assert.Null(PrintedScene.Pos(PrintedScene.At(outA, 1080), "g_tench_m(Clone)"));
            Assert.Null(PrintedScene.Pos(PrintedScene.At(outB, 1080), "g_tench_m(Clone)"));
        }
    }
}
