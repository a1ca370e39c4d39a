using System.Globalization;
using System.Text.RegularExpressions;
using RF4MultiplayerMod;
using Xunit;

namespace RF4.Tests
{
    [Collection("server")]
    public class WorldVoiceAndAlarmTests : IClassFixture<StubServer>
    {
        private readonly StubServer _server;

        public WorldVoiceAndAlarmTests(StubServer server)
        {
            _server = server;
        }

        /// <summary>The printed scene line of an object.</summary>
        private static string Line(string output, string name) =>
            output.Split('\n').First(l => l.StartsWith("  " + name + " active=", StringComparison.Ordinal));

        private static float[] Pos(string line) =>
            line.Split("pos=(")[1].Split(')')[0].Split(", ").Select(v => float.Parse(v, CultureInfo.InvariantCulture)).ToArray();

        [Fact]
        public void PhotoMode_OpenShores_ReturnToBase_RefusedInCompetition()
        {
            Assert.True(_server.Extra("debug/competition?player=Racer&on=true", new { }).GetBoolean());
            // Both stand at a base, walk off and press Ctrl+B; then Ctrl+O brings the barriers back
            // and F10 with W flies the camera 6 m forward.
            const string script = "10 move 10 0.5 5\n600 move 30 0.5 40\n630 down CTRL\n632 down B\n636 up B\n638 up CTRL\n" +
                "660 down CTRL\n662 down O\n666 up O\n668 up CTRL\n700 down F10\n704 up F10\n710 down W\n770 up W\n";
            GameRun tester = GameRun.Install("Tester");
            GameRun racer = GameRun.Install("Racer");
            tester.Start(script, _server.PemPath, "--frames", "800", "--fixed-step");
            racer.Start(script, _server.PemPath, "--frames", "800", "--fixed-step");
            string outT = tester.WaitForEnd(), outR = racer.WaitForEnd();

            Assert.Contains("[OpenShores] Disabled 2 invisible barrier colliders.", tester.ModLog);
            Assert.DoesNotContain("off=", Line(outT, "Wall_1") + Line(outT, "Wall_2"));
            Assert.Equal(new[] { 10f, 0.64f, 5f }, Pos(Line(outT, "Player")));
            Assert.Contains("off=Camera", Line(outT, "UI Camera"));
            Assert.Equal(11f, Pos(Line(outT, "Main Camera"))[2], 0.2f);

            Assert.Contains("[BaseReturn] Blocked: inCompetition=true.", racer.ModLog);
            Assert.Equal(new[] { 30f, 0.5f, 40f }, Pos(Line(outR, "Player")));
        }

        /// <summary>The peak of each piece (of the given samples) a stand-in's speaker played.</summary>
        private static int[] SpeakerPeaks(GameRun game, int piece)
        {
            byte[] wav = File.ReadAllBytes(Path.Combine(game.GameDir, "rf4_stub_speaker.wav"));
            short[] samples = new short[(wav.Length - 44) / 2];
            Buffer.BlockCopy(wav, 44, samples, 0, samples.Length * 2);
            return samples.Chunk(piece).Select(f => f.Max(v => Math.Abs((int)v))).ToArray();
        }

        [Fact]
        public void Voice_PushToTalkReachesTheOtherSpeaker_QuieterFarAway_AndCtrlNMutes()
        {
            // The talker speaks with N at 5 m, with CapsLock and then mouse button 4 at 40 m, then
            // mutes with Ctrl+N and holds N again.
            GameRun talker = GameRun.Install("Talker");
            GameRun listener = GameRun.Install("Listener");
            talker.Start("10 move 0 0.5 5\n600 down N\n690 up N\n720 move 0 0.5 40\n750 down CAPSLOCK\n840 up CAPSLOCK\n870 down XBUTTON1\n" +
                "960 up XBUTTON1\n990 down CTRL\n992 down N\n996 up N\n998 up CTRL\n1020 down N\n1110 up N\n", _server.PemPath, "--frames", "1180");
            listener.Start("", _server.PemPath, "--frames", "1220");
            talker.WaitForEnd();
            listener.WaitForEnd();
            int[] peaks = SpeakerPeaks(listener, 640);

            // 1.5 s at 5 m, then 3 s at 40 m (gain 0.91 against 0.27); nothing while muted.
            Assert.True(peaks.Length > 90 && peaks.Length < 130, peaks.Length + " frames");
            Assert.True(peaks.Take(10).Min() > 2.5 * peaks.TakeLast(10).Max(), string.Join(" ", peaks));
        }

        [Fact]
        public void RemoteBiteAlarm_BlinksThePodAndBeeps()
        {
            GameRun listener = GameRun.Install("Listener");
            listener.Start(string.Concat(Enumerable.Range(700, 8).Select(f => f + " print\n")), _server.PemPath, "--frames", "720", "--fixed-step");
            // The other player, through the mod's own client: in a boat 10 m away with a rod (no
            // reel) in holder 1 that has a strong bite.
            string pod;
            using (var angler = new MultiplayerClient(new ModConfig { ServerHost = "127.0.0.1" }))
            {
                pod = "RF4MP_BiteAlarmPod_" + angler.PlayerId;
                angler.Start();
                angler.UpdateLocalState(new SyncPacket { Scene = "lake_stub", Z = 10, AnimBools = AnimBit.Boat, BoatRods = "rod_test;;0.5,0.3,0;0,1.2,2;1;0", BiteAlarm = 2 | 8 });
                listener.WaitForEnd();
            }

            // Eight frames in a row: the pod stays up while its red LED blinks at 9.5 Hz.
            string[] prints = listener.Output.Split("RF4GameStub: scene at frame")[1..9];
            Assert.All(prints, p => Assert.Contains(pod + " active=True", p));
            Assert.Equal(2, prints.Select(p => Regex.IsMatch(p, "Sphere active=True .* parent=" + pod)).Distinct().Count());
            // 90 ms beeps (1440 samples), each at the loudness of 10 m.
            int[] beeps = SpeakerPeaks(listener, 1440);
            Assert.True(beeps.Length >= 2);
            Assert.All(beeps, p => Assert.InRange(p, 12000, 14500));
        }
    }

    [Collection("appdata")]
    public class BrandingTests
    {
        [Fact]
        public void CustomLogoPng_ReplacesTheMenuLogo()
        {
            GameRun game = GameRun.Install("Tester");
            // A real 48x24 PNG.
            File.WriteAllBytes(Path.Combine(game.ModDir, "custom_logo.png"), Convert.FromBase64String(
                "iVBORw0KGgoAAAANSUhEUgAAADAAAAAYCAIAAAAzn+mLAAAAUklEQVR42mM4ISeHhuSIEHr2TAMNiWAA8kxmGHXQkHPQwFqPafKog4aggwbUekyTRx009Bw0sNZjGjPqoKHnoIG1HtPkUQcNPQeNthhHHUShgwD1c7P9rx7I1QAAAABJRU5ErkJggg=="));

            string output = game.Start("540 print\n", null, "--menu-frames", "560", "--frames", "570").WaitForEnd();

            Assert.Contains("[Branding] Replaced RawImage logo 'Logo' (was 'menu_logo').", game.ModLog);
            Assert.Contains("  Logo active=True pos=(0.00, 0.00, 0.00) parent=- texture='' 48x24\n", output);
        }
    }
}
