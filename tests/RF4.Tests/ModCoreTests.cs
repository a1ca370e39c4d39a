/*
 * Tests the mod's own code: ModConfig reading the ini the launcher writes and filling in defaults,
 * ObjMeshLoader turning an OBJ quad into triangles, rod-name matching in UnityBridge against its
 * private rod index, and reading back RigAndRodSync's packed bone rotations and point arrays. The
 * first test installs through the launcher, which is why the class sits in the appdata collection.
 */
using System.Reflection;
using RF4LocalLauncher;
using RF4MultiplayerMod;
using Xunit;

namespace RF4.Tests
{
    [Collection("appdata")]
    public class ModCoreTests
    {
        [Fact]
        public void ModConfig_ReadsWhatTheLauncherWrites()
        {
            TestDirs.UseFreshAppData();
            TestDirs.PutCachedMod("V4TEST", TestDirs.ModEntries);
            string exe = TestDirs.NewGameDir();
            var settings = new LauncherSettings { DisableVoiceChat = true, DisableBaitBoatAndSonar = true, DisableRpgMenu = true };
            // A Cyrillic player name checks that non-ASCII text survives the write and read of the
            // ini.
            ModManager.EnsureModReady(exe, "127.0.0.1", "Рыбак", true, settings);

            ModConfig cfg = ModConfig.LoadOrCreate(Path.Combine(Path.GetDirectoryName(exe), "RF4MultiplayerMod"));

            Assert.Equal("127.0.0.1", cfg.ServerHost);
            Assert.Equal(BuildDefaults.MpSyncPort, cfg.ServerPort);
            Assert.Equal("Рыбак", cfg.ResolvePlayerName());
            Assert.True(cfg.Enabled);
            // Radio stays on because these settings leave DisableRadio unset, while
            // DisableBaitBoatAndSonar turns off both the bait boat and the castable sonar.
            Assert.True(cfg.EnableRadio);
            Assert.False(cfg.EnableVoiceChat);
            Assert.False(cfg.EnableBaitBoat);
            Assert.False(cfg.EnableCastableSonar);
            Assert.False(cfg.EnableRpgMenu);
            Assert.Equal(1.65f, cfg.EyeHeightOffset);
        }

        [Fact]
        public void ModConfig_WritesDefaultsWhenMissingAndResolvesAutoName()
        {
            string dir = TestDirs.NewDir();
            ModConfig cfg = ModConfig.LoadOrCreate(dir);
            Assert.True(File.Exists(Path.Combine(dir, "rf4_mp_config.ini")));
            Assert.Equal(50, cfg.SendIntervalMs);
            Assert.False(string.IsNullOrWhiteSpace(cfg.ResolvePlayerName()));
            Assert.NotEqual("Auto", cfg.ResolvePlayerName());

            // A comment line, a non-numeric port, a float and spaces around the equals sign: the
            // bad port falls back to 9342 and the other values still parse.
            File.WriteAllText(Path.Combine(dir, "rf4_mp_config.ini"), "# c\nserver_port=abc\nmodel_scale=1.5\nradio = false\n");
            cfg = ModConfig.LoadOrCreate(dir);
            Assert.Equal(9342, cfg.ServerPort);
            Assert.Equal(1.5f, cfg.ModelScale);
            Assert.False(cfg.EnableRadio);
        }

        [Fact]
        public void ObjMeshLoader_LoadsFacesNormalsAndUvs()
        {
            string path = Path.Combine(TestDirs.NewDir(), "player.obj");
            File.WriteAllText(path,
                "v 0 0 0\nv 1 0 0\nv 1 1 0\nv 0 1 0\nvt 0 0\nvt 1 0\nvt 1 1\nvt 0 1\nvn 0 0 1\n" +
                "f 1/1/1 2/2/1 3/3/1 4/4/1\n");

            ObjMeshData mesh = ObjMeshLoader.Load(path);

            Assert.NotNull(mesh);
            Assert.True(mesh.HasNormals);
            Assert.Equal(4, mesh.Vertices.Length);
            Assert.Equal(4, mesh.UVs.Length);
            // The single four-corner face is split into two triangles, six indices over the four
            // vertices.
            Assert.Equal(6, mesh.Triangles.Length);
            // A missing file gives null rather than an exception.
            Assert.Null(ObjMeshLoader.Load(path + ".missing"));
        }

        [Fact]
        public void RodNames_MatchTheirIndexedPrefabThroughLodAndPartSuffixes()
        {
            // The rod index as EnsureRodAndReelIndex fills it from the game's rod bundles.
            var index = (Dictionary<string, (string, string)>)typeof(UnityBridge)
                .GetField("_rodIndex", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
            // Writing into the static index directly lets matching be tested without any game
            // bundles.
            index["cast_ame_9_5_1"] = ("rods", "assets/rods/cast_ame_9_5_1.prefab");
            index["feeder_x"] = ("rods", "assets/rods/feeder_x.prefab");

            // The _LOD0 and (Clone) suffixes are stripped back to the indexed key, and so is a
            // trailing _1 part number below.
            Assert.True(UnityBridge.TryMatchKnownRodName("cast_ame_9_5_1_LOD0(Clone)", out string key));
            Assert.Equal("cast_ame_9_5_1", key);
            Assert.True(UnityBridge.TryMatchKnownRodName("feeder_x_1", out key));
            Assert.Equal("feeder_x", key);
        }

        [Fact]
        public void RigFields_ReadBackFromTheirPackedForm()
        {
            var buf = new byte[RigAndRodSync.UpperBoneNames.Length * 8];
            // Bone 0: w = 1 (identity); bone 1: x = 0.5, w = 0.5 (renormalised on read); the rest stay zero.
            BitConverter.GetBytes((short)32767).CopyTo(buf, 6);
            // Each bone takes 8 bytes as four shorts x, y, z, w, so offset 6 is bone 0's w, and
            // offsets 8 and 14 are bone 1's x and w.
            BitConverter.GetBytes((short)16384).CopyTo(buf, 8);
            BitConverter.GetBytes((short)16384).CopyTo(buf, 14);
            var dst = new Quaternion[RigAndRodSync.UpperBoneNames.Length];
            var valid = new bool[dst.Length];

            Assert.True(RigAndRodSync.UnpackUpperBones(Convert.ToBase64String(buf), dst, valid));
            // The all-zero third bone is reported as not valid.
            Assert.True(valid[0] && valid[1] && !valid[2]);
            Assert.Equal(1f, dst[0].w, 3);
            // Bone 1 read as (0.5, 0, 0, 0.5) and normalised gives about 0.7071 for x.
            Assert.Equal(0.7071f, dst[1].x, 3);
            // An empty string unpacks to nothing and returns false.
            Assert.False(RigAndRodSync.UnpackUpperBones("", dst));

            var pts = new[] { new Vector3(1f, 2f, 3f), new Vector3(-0.5f, 0f, 7.25f) };
            var back = new Vector3[2];
            Assert.True(RigAndRodSync.UnpackVec3Array(RigAndRodSync.PackVec3Array(pts), back));
            Assert.Equal(7.25f, back[1].z);
            Assert.Equal(2f, back[0].y);
        }
    }
}
