/*
 * Builds one long scripted game run that every menu test shares. OverlayRun starts a StubServer,
 * seeds it, turns key presses and print requests into a frame-stamped script, runs the game
 * through GameRun and keeps its output followed by the mod log. While the game runs it changes
 * server state at two points so the mod's reaction shows in later scenes. The test class receives
 * that run as a class fixture and only checks printed scenes and server replies, so the game is
 * played once for all the tests.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using Xunit;

namespace RF4.Tests
{
    /// <summary>
    /// One game run of player "Overlay" against the server stand-in: Ctrl+R (a mark added from a
    /// background task, answered by a toast), then the F11 menu driven by keys through its tabs, the
    /// scene printed at each step. The server's state is read through its API.
    /// </summary>
    public sealed class OverlayRun : IDisposable
    {
        public const string Player = "Overlay";
        /// <summary>
        /// The Ctrl+R chord goes down at frame 420, and a print is requested every 30 frames up to
        /// 1020 to follow the toast.
        /// </summary>
        public const int ToastFrom = 420, ToastTo = 1020;
        private readonly StubServer _server = new StubServer();
        private readonly List<string> _script = new();
        private readonly Dictionary<string, int> _snaps = new();
        /// <summary>
        /// Menu input starts 60 frames after the toast window so the two never mix; _f is always
        /// the next free frame.
        /// </summary>
        private int _f = ToastTo + 60;

        public string Output { get; }
        public string MarkOnServerAfterRename { get; private set; }

        public OverlayRun()
        {
            try
            {
                Output = Run();
            }
            catch
            {
                // xunit does not dispose a fixture whose constructor threw; the server would keep the ports.
                Dispose();
                // Rethrowing after Dispose keeps the original failure as the reported error.
                throw;
            }
        }

        private string Run()
        {
            // Two fish in the keepnet for the junk buyer.
            Post("clans", new { action = "record_catch", player = Player });
            Post("clans", new { action = "record_catch", player = Player });

            // Ctrl is held from before R goes down until after it is released, so the game sees
            // the chord.
            _script.AddRange(new[] { "420 down CONTROL", "420 down R", "423 up R", "423 up CONTROL" });
            for (int f = ToastFrom; f <= ToastTo; f += 30) _script.Add(f + " print");
            Press("F11"); Snap("open", 90);
            Press("RIGHT"); Type("Karasi"); Press("DOWN"); Type("kr"); Press("DOWN"); Press("RETURN"); Snap("clan", 150);
            Type("privet vsem"); Press("RETURN"); Snap("chat", 150);
            Press("RIGHT"); Snap("cases", 30); Press("RETURN"); Snap("opened", 150);
            Press("RIGHT"); Press("RIGHT"); Press("DOWN"); Press("RETURN"); Snap("sold", 150);
            // The extra 120 frames after the gadgets print give Run time to drop a backpack item
            // on the server before the refresh is pressed.
            Press("RIGHT"); Snap("gadgets", 30); _f += 120; Press("RETURN"); Snap("backpack", 150);
            Press("RIGHT"); Press("DOWN"); Press("RETURN"); Press("DOWN");
            // Sixteen backspaces clear the mark's current label before Dom is typed.
            for (int i = 0; i < 16; i++) Press("BACK");
            // The extra 120 frames after renamed give Run time to read the mark from the server
            // before the remove step.
            Type("Dom"); Press("DOWN"); Press("DOWN"); Press("RETURN"); Snap("renamed", 150); _f += 120;
            Press("DOWN"); Press("DOWN"); Press("RETURN"); Snap("removed", 150);
            Press("ESCAPE"); Snap("closed", 30);

            // The run ends 10 frames after the last print so every snapshot is printed, and the
            // server's PEM is passed as SSL_CERT_FILE.
            GameRun run = GameRun.Install(Player).Start(string.Join("\n", _script), _server.PemPath, "--frames", (_f + 10).ToString());
            // The backpack loses one item on the server after the mod has read it at scene load.
            WaitForPrint(run, "gadgets");
            // Once the gadgets print appears the mod has loaded the backpack, so dropping its
            // first item now makes the refresh find 4 of the 5.
            JsonElement item = _server.Extra("hopper?player=" + Player).GetProperty("Items")[0];
            Post("hopper", new { action = "drop", player = Player, guid = item.GetProperty("Guid").GetString() });
            WaitForPrint(run, "renamed");
            MarkOnServerAfterRename = Post("marks", new { action = "list", scene = "lake_stub" }).GetProperty("Marks")[0].GetProperty("Label").GetString();
            // The mod log is appended after the game output so it shows up in assertion messages.
            return run.WaitForEnd(180000) + run.ModLog;
        }

        private void WaitForPrint(GameRun run, string snap)
        {
            // Polls at most 1200 times at 100 ms, about two minutes, and returns without error if
            // the print never appears.
            for (int i = 0; i < 1200 && !run.Output.Contains($"scene at frame {_snaps[snap]} "); i++) Thread.Sleep(100);
        }

        private void Press(string key, bool shift = false)
        {
            if (shift) _script.Add(_f + " down SHIFT");
            _script.Add($"{_f} down {key}");
            _script.Add($"{_f + 2} up {key}");
            if (shift) _script.Add(_f + 2 + " up SHIFT");
            _f += 6;
        }

        private void Type(string text)
        {
            foreach (char c in text) Press(c == ' ' ? "SPACE" : char.ToUpperInvariant(c).ToString(), char.IsUpper(c));
        }

        private void Snap(string name, int waitFrames)
        {
            // Waits the given frames, requests a print there and records its frame, then moves on
            // one frame so the next key never shares it.
            _f += waitFrames;
            _script.Add(_f + " print");
            _snaps[name] = _f++;
        }

        /// <summary>Every scene print: frame, engine time in seconds and the printed objects.</summary>
        public List<(int Frame, double Time, string Text)> Prints() => Regex
            .Matches(Output, @"scene at frame (\d+) \(([\d.]+) s\)\n(.*?)(?=RF4GameStub: )", RegexOptions.Singleline)
            .Select(m => (int.Parse(m.Groups[1].Value), double.Parse(m.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture), m.Groups[3].Value)).ToList();

        /// <summary>
        /// Single throws if that snapshot's frame was printed zero times or more than once.
        /// </summary>
        public string Scene(string snap) => Prints().Single(p => p.Frame == _snaps[snap]).Text;

        public JsonElement Post(string path, object body) => _server.Extra(path, body);

        public void Dispose()
        {
            _server.Dispose();
        }
    }

    /// <summary>
    /// The server collection keeps this from running at the same time as other tests that start a
    /// StubServer on the same ports.
    /// </summary>
    [Collection("server")]
    public class OverlayMenuTests : IClassFixture<OverlayRun>
    {
        private readonly OverlayRun _run;

        public OverlayMenuTests(OverlayRun run)
        {
            _run = run;
        }

        [Fact]
        public void ToastFromBackgroundTask_ShowsInScene_AndGoesAfterItsSeconds()
        {
            // Only prints up to frame 1020 belong to the toast window; later ones are menu
            // snapshots.
            var prints = _run.Prints().Where(p => p.Frame <= OverlayRun.ToastTo).ToList();
            int first = prints.FindIndex(p => p.Text.Contains("добавлена на карту и воду!"));
            int last = prints.FindLastIndex(p => p.Text.Contains("добавлена на карту и воду!"));
            // first > 0 and last + 1 < Count require a print without the toast both before and
            // after the prints that show it.
            Assert.True(first > 0 && last + 1 < prints.Count, _run.Output);
            // Seen for no more than its 4 seconds, and gone only once they have passed.
            Assert.InRange(prints[last].Time - prints[first].Time, 0, 4.2);
            Assert.True(prints[last + 1].Time - prints[first - 1].Time >= 3.9, _run.Output);
        }

        [Fact]
        public void F11_OpensMenu_EscClosesIt()
        {
            Assert.Contains("Меню мультиплеера", _run.Scene("open"));
            Assert.Contains("[Статус]", _run.Scene("open"));
            Assert.Contains("Серебро: 5000   Золото: 20", _run.Scene("open"));
            Assert.DoesNotContain("Меню мультиплеера", _run.Scene("closed"));
        }

        [Fact]
        public void Menu_CreatesClan_AndChats()
        {
            Assert.Contains("Клан [KR] Karasi создан!", _run.Scene("clan"));
            Assert.Contains("Мой клан: [KR] Karasi (1 чел.)", _run.Scene("clan"));
            Assert.Contains("Overlay: privet vsem", _run.Scene("chat"));
            JsonElement clan = _run.Post("clans", new { action = "list", player = OverlayRun.Player }).GetProperty("MyClan");
            Assert.Equal("Karasi", clan.GetProperty("Name").GetString());
            Assert.EndsWith("Overlay: privet vsem", clan.GetProperty("Chat")[0].GetString());
        }

        [Fact]
        public void Menu_OpensCase_AndWalletChanges()
        {
            Assert.Contains("Серебро: 5000   Золото: 20", _run.Scene("cases"));
            Match won = Regex.Match(_run.Scene("opened"), @"Выпало: .+? \(.+?, (\d+)\)");
            Assert.True(won.Success, _run.Scene("opened"));
            // The wallet drops from 5000 by 500 and gains the won amount, so a win of 120 shows
            // 4620 silver.
            Assert.Contains($"Серебро: {4500 + int.Parse(won.Groups[1].Value)}   Золото: 20", _run.Scene("opened"));
        }

        [Fact]
        public void Menu_SellsJunk()
        {
            // The two record_catch posts in Run put two fish in the keepnet, and selling them
            // leaves it empty on the server.
            Assert.Contains("Продано рыб: 2, +80 серебра", _run.Scene("sold"));
            Assert.Equal(0, _run.Post("junk", new { action = "quote", player = OverlayRun.Player }).GetProperty("KeepnetCount").GetInt32());
        }

        [Fact]
        public void Menu_RefreshesBackpack_FromServer()
        {
            Assert.Contains("[Обновить рюкзак] — Прикормка «Карп» (x5)", _run.Scene("gadgets"));
            // The item dropped on the server during the run makes the refresh load 4 of the 5
            // shown at scene load.
            Assert.Contains("Загружено из рюкзака: Прикормка «Карп» (4/5, в рюкзаке 4 шт.)", _run.Scene("backpack"));
        }

        [Fact]
        public void Menu_RenamesAndRemovesMark()
        {
            Assert.Contains("Метка «Dom» обновлена!", _run.Scene("renamed"));
            Assert.Contains("● Dom", _run.Scene("renamed"));
            Assert.Equal("Dom", _run.MarkOnServerAfterRename);
            Assert.Contains("Метка «Dom» удалена", _run.Scene("removed"));
            Assert.Contains("Меток на этом водоёме нет", _run.Scene("removed"));
            // The server's mark list for lake_stub is empty after removal, matching what the scene
            // shows.
            Assert.Empty(_run.Post("marks", new { action = "list", scene = "lake_stub" }).GetProperty("Marks").EnumerateArray());
        }
    }
}
