using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using Xunit;

namespace RF4.Tests
{
    /// <summary>F4 bait boat, F5 sonar and Ctrl+R / E map marks, each run in the game stand-in against the server stand-in.</summary>
    [Collection("server")]
    public class BaitBoatSonarAndMarkTests : IClassFixture<StubServer>
    {
        private readonly StubServer _server;

        public BaitBoatSonarAndMarkTests(StubServer server)
        {
            _server = server;
        }

        [Fact]
        public void F4BaitBoat_SailsOnTheWater_AndItsDropTakesOneItemFromTheServersHopper()
        {
            // Home selects the second backpack item (3 pellets), Insert loads one, Up with a little Right steers, Space drops.
            string output = GameRun.Install("BoatB").Start("420 down F4\n425 up F4\n440 down HOME\n445 up HOME\n450 down INSERT\n455 up INSERT\n" +
                "460 down UP\n460 down RIGHT\n490 up RIGHT\n520 up UP\n530 down 0x20\n535 up 0x20\n", _server.PemPath,
                "--frames", "600", "--fixed-step", "--water", "0", "--ground", "-3").WaitForEnd();

            Match boat = Regex.Match(output, @"RF4MP_LocalBaitBoat active=True pos=\(([-\d.]+), ([-\d.]+), ([-\d.]+)\)");
            Assert.True(boat.Success, output);
            float[] p = Enumerable.Range(1, 3).Select(i => float.Parse(boat.Groups[i].Value, CultureInfo.InvariantCulture)).ToArray();
            Assert.True(p[0] > 0.5f && p[2] > 5f && Math.Abs(p[1] - 0.08f) < 0.05f, boat.Value); // launched 4.5 m ahead, then moved
            Assert.Contains("Сброшено из рюкзака: Пеллетс 8 мм", output);
            var qty = _server.Extra("hopper?player=BoatB").GetProperty("Items").EnumerateArray().ToDictionary(i => i.GetProperty("ItemId").GetInt32(), i => i.GetProperty("Qty").GetInt64());
            Assert.Equal(new long[] { 5, 2, 2 }, new[] { qty[101], qty[102], qty[103] });
        }

        [Fact]
        public void F5Sonar_ReadsTheDepthFromWaterLevelAndTerrain()
        {
            string output = GameRun.Install("SonarB").Start("420 down F5\n425 up F5\n", _server.PemPath,
                "--frames", "480", "--fixed-step", "--water", "0.5", "--ground", "-2").WaitForEnd();

            // Flat ground 2.5 m under the surface: every sample reads 2.5 m, so the panel's deepest band is all bottom.
            Assert.Contains("Эхолот: 2.5 м", output);
            Assert.Contains(new string('█', 32), output);
        }

        [Fact]
        public void CtrlRMark_ReachesTheServer_AndShowsABuoy_ThatERemovesFromTheWater()
        {
            string output = GameRun.Install("MarkB").Start("400 move 12 0.5 7\n420 down CTRL\n422 down R\n426 up R\n428 up CTRL\n" +
                "480 print\n500 down E\n505 up E\n", _server.PemPath, "--frames", "560", "--fixed-step").WaitForEnd();

            int end = output.IndexOf("RF4GameStub: scene 'lake_stub' after", StringComparison.Ordinal);
            Assert.True(end > 0, output);
            JsonElement mark = _server.Extra("marks", new { action = "list", scene = "lake_stub" }).GetProperty("Marks").EnumerateArray().Single();
            Assert.Equal(("MarkB", 12f, 7f), (mark.GetProperty("Author").GetString(), mark.GetProperty("X").GetSingle(), mark.GetProperty("Z").GetSingle()));
            Assert.Matches(@"RF4MP_Mark_" + mark.GetProperty("Id").GetString() + @" active=True pos=\(12\.00, [\d.]+, 7\.00\)", output.Substring(0, end));
            Assert.Contains("text=\"Точка 12:7 (0м)\"", output.Substring(0, end));
            // E next to it took the buoy out of the scene and the mark off the water on the server.
            Assert.DoesNotContain("RF4MP_Mark_", output.Substring(end));
            Assert.False(mark.GetProperty("OnWater").GetBoolean());
        }
    }
}
