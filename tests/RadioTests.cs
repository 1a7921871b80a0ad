/*
 * Drives the radio plug-in through a scripted host game and checks the results: config defaults
 * and clamping, building the piece, hover text, toggling, finding and ordering tracks, playlist
 * advance, peers sharing one networked object, live config changes and dedicated servers. Most
 * tests build a new Host, start the plug-in, point its TrackDirectory at a folder made by Tracks,
 * register prefabs and place a radio. They then advance time with Step and read the AudioSource,
 * the LED colour, ZDO values and the captured console log. The log checks work only because the
 * constructor redirects Console before any plug-in code runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using Jotunn.Managers;
using PlaceableRadio.Example;
using UnityEngine;
using Xunit;

// The host part and the plug-in keep their state in statics, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PlaceableRadio.Tests
{
    /// <summary>Each test plays a new game in a folder of its own, with the plug-in's log caught.</summary>
    public sealed class RadioTests : IDisposable
    {
        /// <summary>
        /// The hover text expected while the radio is off, with the use key in yellow bold
        /// rich-text markup; J3 swaps only the last two words for the on state.
        /// </summary>
        private const string OffText = "Radio\n[<color=yellow><b>E</b></color>] Turn on";
        /// <summary>
        /// Game root for this test: the constructor makes it the current directory, J1 expects the
        /// BepInEx config file under it, and Dispose deletes it recursively.
        /// </summary>
        private readonly string _game = Directory.CreateTempSubdirectory("radio").FullName;
        private readonly string _previousDirectory = Directory.GetCurrentDirectory();
        /// <summary>
        /// Kept so Dispose can put the real console back after the log has been captured.
        /// </summary>
        private readonly TextWriter _console = Console.Out;
        /// <summary>
        /// Receives everything written to Console during the test; assertions search it for the
        /// plug-in's bracketed warning and error lines.
        /// </summary>
        private readonly StringWriter _log = new StringWriter();
        /// <summary>
        /// Each PlaceRadio call replaces this with a new game, so a second call in one test starts
        /// over.
        /// </summary>
        private Host _host;
        /// <summary>
        /// The running plug-in's config, kept so J8 can change values while a radio plays.
        /// </summary>
        private ConfigFile _config;
        /// <summary>
        /// Counter naming track folders tracks0, tracks1 and so on, so each radio placed in one
        /// test gets its own folder.
        /// </summary>
        private int _folders;

        public RadioTests()
        {
            Directory.SetCurrentDirectory(_game);
            Console.SetOut(_log);
        }

        public void Dispose()
        {
            // The console and current directory are restored before the game folder is deleted.
            Console.SetOut(_console);
            Directory.SetCurrentDirectory(_previousDirectory);
            Directory.Delete(_game, true);
        }

        [Fact]
        public void J1_FirstStartWritesTheDefaultsAndLaterStartsReadTheFileClamped()
        {
            // The first start finds no config file, so it writes one with the defaults.
            new Host().StartPlugin();
            string path = Path.Combine(_game, "BepInEx", "config", "com.example_author.placeableradio.cfg");
            string written = File.ReadAllText(path);
            Assert.Contains("TrackDirectory = Tracks", written);
            Assert.Contains("AudibleDistance = 25", written);
            Assert.Contains("Volume = 0.7", written);

            // Out-of-range values: 400 above the distance limit and -1 below the volume limit; the
            // next start must read them as 100 and 0.
            File.WriteAllText(path, "[Audio]\nTrackDirectory = /music\nAudibleDistance = 400\nVolume = -1\n");
            ConfigFile config = new Host().StartPlugin().Config;
            // Bind on an existing entry returns the stored value, so the defaults passed here
            // don't matter.
            Assert.Equal("/music", config.Bind("Audio", "TrackDirectory", "").Value);
            Assert.Equal(100f, config.Bind("Audio", "AudibleDistance", 0f).Value);
            Assert.Equal(0f, config.Bind("Audio", "Volume", 0.5f).Value);
        }

        [Fact]
        public void J2_RegistrationBuildsTheRadioAndListsItOnce()
        {
            _host = new Host();
            _host.StartPlugin();
            // A second registration must not add a second hammer entry.
            _host.RegisterPrefabs();
            _host.RegisterPrefabs();

            GameObject prefab = Assert.Single(_host.HammerPieces.m_pieces);
            Piece piece = prefab.GetComponent<Piece>();
            Assert.Equal(("Radio", Piece.PieceCategory.Furniture, "piece_workbench"), (piece.m_name, piece.m_category, piece.m_craftingStation.name));
            Assert.Equal(new[] { "FineWood 10 True", "Bronze 2 True", "SurtlingCore 1 True" }, piece.m_resources.Select(r => r.m_resItem.name + " " + r.m_amount + " " + r.m_recover));
            // Passing true includes inactive children, so exactly one collider exists anywhere in
            // the prefab.
            BoxCollider collider = Assert.IsType<BoxCollider>(Assert.Single(prefab.GetComponentsInChildren<Collider>(true)));
            Assert.Equal(new Vector3(0f, 0.43f, 0f), collider.center);
            Assert.Equal(new Vector3(1.26f, 0.86f, 0.48f), collider.size);
            // The root carries no mesh; the model sits on the Visual child, whose mesh has 25 × 24
            // vertices.
            Assert.Null(prefab.GetComponent<Renderer>());
            Assert.Null(prefab.GetComponent<MeshFilter>());
            Assert.Equal(25 * 24, prefab.transform.Find("Visual").GetComponent<MeshFilter>().sharedMesh.vertices.Length);
            Assert.NotNull(piece.m_icon);
            Assert.NotNull(prefab.GetComponent<RadioBehaviour>());
        }

        [Fact]
        public void J2_AMissingMaterialLogsAnErrorAndTheNextEventTriesAgain()
        {
            _host = new Host();
            // Bronze is removed before the plug-in starts, so resolving the recipe fails on the
            // first registration.
            ObjectDB.instance.m_items.RemoveAll(item => item.name == "Bronze");
            _host.StartPlugin();
            _host.RegisterPrefabs();
            Assert.Contains("[Error: Placeable Radio] Could not resolve build material: Bronze", _log.ToString());
            Assert.Empty(_host.HammerPieces.m_pieces);
            // A failed registration leaves neither a hammer entry nor a registered prefab.
            Assert.Null(PrefabManager.Instance.GetPrefab(RadioPlugin.PrefabName));

            // With the item back, the next registration builds the piece.
            _host.AddItem("Bronze");
            _host.RegisterPrefabs();
            Assert.Single(_host.HammerPieces.m_pieces);
        }

        [Fact]
        public void J3_HoverNamesTheRadioTheUseKeyAndWhatAPressDoes()
        {
            GameObject radio = PlaceRadio(Tracks(1f));
            Hoverable hover = radio.GetComponent<Hoverable>();
            Assert.Equal("Radio", hover.GetHoverName());
            Assert.Equal(OffText, hover.GetHoverText());
            Press(radio);
            Assert.Equal(OffText.Replace("Turn on", "Turn off"), hover.GetHoverText());
        }

        [Fact]
        public void J4_APressTogglesPlaybackFromTheStartAndTheLedAndHoldingDoesNothing()
        {
            GameObject radio = PlaceRadio(Tracks(2f, "track1.wav", "track2.wav"));
            _host.Step(0.3f);
            // A held use returns false; 0.3 s later the radio is still silent and the LED's red
            // channel shows the off level of 0.25.
            Assert.False(Press(radio, hold: true));
            _host.Step(0.3f);
            Assert.False(Source(radio).isPlaying);
            Assert.Equal(0.25f, Led(radio));

            Assert.True(Press(radio));
            // A press starts the first track at time 0 and raises the LED to 1.
            Assert.Equal(("track1", true, 0f, 1f), (Source(radio).clip.name, Source(radio).isPlaying, Source(radio).time, Led(radio)));
            _host.Step(0.5f);
            Assert.True(Press(radio));
            Assert.Equal((false, 0.25f), (Source(radio).isPlaying, Led(radio)));
            // Starting again plays track1 from 0, not from where it stopped half a second in.
            Press(radio);
            Assert.Equal(("track1", true, 0f), (Source(radio).clip.name, Source(radio).isPlaying, Source(radio).time));
        }

        [Fact]
        public void J5_TrackFilesAreFoundByNameAndPlayInNumberOrder()
        {
            // Expected order is by number, so track10 follows track2 rather than track1; track0,
            // trackA, notes.txt and track3.flac are not among the first four played.
            string tracks = Tracks(0.3f, "track2.wav", "track10.wav", "track01.mp3", "track1.ogg", "track0.wav", "trackA.wav", "notes.txt", "track3.flac");
            // Relative to the plug-in's folder, where the loader found its assembly.
            GameObject radio = PlaceRadio(Path.GetRelativePath(AppContext.BaseDirectory, tracks));
            Press(radio);
            // Played records only changes of clip, so each 0.3 s WAV counts once; the MP3 and OGG
            // lengths come from the test tones.
            Assert.Equal(new[] { "track01", "track1", "track2", "track10" }, Played(radio, 3f).Take(4));

            // Unloading the radio, as leaving its zone does, frees its decoded clips and LED material.
            AudioClip clip = Source(radio).clip;
            Material led = LedMaterial(radio);
            // Unity's == treats a destroyed object as null, which is what the check relies on.
            UnityEngine.Object.Destroy(radio);
            Assert.True(clip == null && led == null);
        }

        [Fact]
        public void J5_AnEmptyFolderWarnsAndATrackThatFailsToLoadSilencesTheRadio()
        {
            string empty = Tracks(1f);
            PlaceRadio(empty);
            // One step lets the radio look for tracks and log the warning that names the folder.
            _host.Step(0.1f);
            Assert.Contains("[Warning: Placeable Radio] No radio tracks found. Add track01.mp3, track02.mp3 and subsequent files to: " + empty, _log.ToString());

            string broken = Tracks(1f, "track1.wav", "track2.wav", "track3.ogg");
            // track2.wav is overwritten with text, so it is the track that fails.
            File.WriteAllText(Path.Combine(broken, "track2.wav"), "not audio");
            GameObject radio = PlaceRadio(broken);
            Press(radio);
            // track1 lasts 1 s, so within this step playback reaches track2; its load error is
            // logged and the source is left with no clip instead of moving on to track3.
            _host.Step(1f);
            Assert.Contains("[Error: Placeable Radio] Could not load radio track " + Path.Combine(broken, "track2.wav"), _log.ToString());
            Assert.Null(Source(radio).clip);
        }

        [Fact]
        public void J6_ThePlaylistMovesOnOnceWrapsAndLoopsASingleTrack()
        {
            GameObject radio = PlaceRadio(Tracks(0.5f, "track1.wav", "track2.wav"));
            Press(radio);
            _host.Step(0.2f);
            // A request naming a track that is no longer current, such as a second peer's for the
            // same finished track, changes nothing.
            radio.GetComponent<ZNetView>().InvokeRPC("PlaceableRadio_Advance", 1);
            _host.Step(0.1f);
            // Still track1 with time above 0, so the stale request neither skipped nor restarted
            // it.
            Assert.Equal(("track1", true), (Source(radio).clip.name, Source(radio).time > 0f));
            // With 0.5 s tracks, 2 s covers track1, track2 and the wrap back to track1.
            Assert.Equal(new[] { "track1", "track2", "track1" }, Played(radio, 2f).Take(3));

            // A one-track folder: after 2 s, four track lengths, the radio is still playing
            // track1.
            radio = PlaceRadio(Tracks(0.5f, "track1.wav"));
            Press(radio);
            _host.Step(2f);
            Assert.Equal(("track1", true), (Source(radio).clip.name, Source(radio).isPlaying));
        }

        [Fact]
        public void J7_APeersUseReachesTheOwnerAndBothFollowTheSharedTrack()
        {
            GameObject owner = PlaceRadio(Tracks(1f, "track1.wav", "track2.wav", "track3.wav"));
            // A second radio built on the owner's ZDO, as another peer sees the same piece.
            GameObject peer = _host.PlaceRadio(owner.GetComponent<ZNetView>().GetZDO());
            _host.Step(0.4f);
            Assert.True(Press(peer));
            _host.Step(0.3f);
            Assert.Equal(new[] { "track1", "track1" }, new[] { owner, peer }.Select(r => Source(r).isPlaying ? Source(r).clip.name : null));

            // track1 is 1 s long, so 1.5 s more carries both copies onto track2 and the shared
            // index on the ZDO reads 1.
            _host.Step(1.5f);
            Assert.Equal(new[] { "track2", "track2" }, new[] { owner, peer }.Select(r => Source(r).isPlaying ? Source(r).clip.name : null));
            Assert.Equal(1, owner.GetComponent<ZNetView>().GetZDO().GetInt("PlaceableRadio_TrackIndex".GetStableHashCode()));
        }

        [Fact]
        public void J8_ChangedVolumeAndDistanceReachAPlayingRadioWithinAQuarterSecond()
        {
            GameObject radio = PlaceRadio(Tracks(5f, "track1.wav"));
            Press(radio);
            _host.Step(0.3f);
            // Changed on the config object during playback, with no restart or new registration.
            _config.Bind("Audio", "Volume", 0f).Value = 0.3f;
            _config.Bind("Audio", "AudibleDistance", 0f).Value = 60f;
            // Just over a quarter second passes before the source is checked.
            _host.Step(0.26f, 0.01f);
            Assert.Equal((0.3f, 60f), (Source(radio).volume, Source(radio).maxDistance));
        }

        [Fact]
        public void J9_ADedicatedServerFindsTracksDecodesNoneAndStillMovesThemOn()
        {
            string tracks = Tracks(1f);
            // Text files with MP3 and OGG names would fail to decode, so a log without errors
            // shows the server tried none.
            File.WriteAllText(Path.Combine(tracks, "track1.mp3"), "not audio");
            File.WriteAllText(Path.Combine(tracks, "track2.ogg"), "not audio");
            GameObject server = PlaceRadio(tracks, dedicated: true);
            GameObject client = _host.PlaceRadio(server.GetComponent<ZNetView>().GetZDO());
            _host.Step(0.3f);
            Press(client);
            // The client asks to advance from index 0, the current track, so unlike the stale
            // request in J6 the server's ZDO moves to 1.
            client.GetComponent<ZNetView>().InvokeRPC("PlaceableRadio_Advance", 0);
            Assert.Equal(1, server.GetComponent<ZNetView>().GetZDO().GetInt("PlaceableRadio_TrackIndex".GetStableHashCode()));
            Assert.DoesNotContain("[Error", _log.ToString());
            Assert.Null(Source(server).clip);
        }

        // Starts the plug-in on the given track folder and places a radio, as the example does.
        private GameObject PlaceRadio(string trackDirectory, bool dedicated = false)
        {
            _host = new Host(dedicated);
            _config = _host.StartPlugin().Config;
            // The track folder is set after the plug-in starts and before the prefabs are
            // registered.
            _config.Bind("Audio", "TrackDirectory", "").Value = trackDirectory;
            _host.RegisterPrefabs();
            return _host.PlaceRadio();
        }

        /// <summary>
        /// hold reports a held use key; the third flag is always false in these tests.
        /// </summary>
        private bool Press(GameObject radio, bool hold = false) => radio.GetComponent<Interactable>().Interact(_host.Player, hold, false);

        private static AudioSource Source(GameObject radio) => radio.GetComponent<AudioSource>();

        /// <summary>
        /// The LED is the Indicator under Visual; J5 expects this material to be destroyed with the
        /// radio.
        /// </summary>
        private static Material LedMaterial(GameObject radio) => radio.transform.Find("Visual").Find("Indicator").GetComponent<Renderer>().sharedMaterial;

        /// <summary>
        /// Only the red channel is read: 0.25 when off, 1 when playing.
        /// </summary>
        private static float Led(GameObject radio) => LedMaterial(radio).color.r;

        // The tracks that start playing over the given time, in order.
        private List<string> Played(GameObject radio, float seconds)
        {
            List<string> names = new List<string>();
            // Samples every 0.1 s, so a clip shorter than that can be missed, and a track that
            // follows itself, such as a single track looping, is recorded once.
            for (float passed = 0f; passed < seconds; passed += 0.1f)
            {
                _host.Step(0.1f);
                if (Source(radio).isPlaying && (names.Count == 0 || names[^1] != Source(radio).clip.name))
                {
                    names.Add(Source(radio).clip.name);
                }
            }
            return names;
        }

        // A track folder: WAV files of the given length, the MP3 and OGG test tones, other files as text.
        private string Tracks(float seconds, params string[] names)
        {
            string folder = Directory.CreateDirectory(Path.Combine(_game, "tracks" + _folders++)).FullName;
            foreach (string name in names)
            {
                string path = Path.Combine(folder, name);
                string extension = Path.GetExtension(name);
                if (extension == ".wav")
                {
                    // 8000 samples per second at 2 bytes each; 0.3 s gives 2400 samples, 4800
                    // bytes.
                    int bytes = (int)(seconds * 8000) * 2;
                    using BinaryWriter wav = new BinaryWriter(File.Create(path));
                    wav.Write("RIFF"u8);
                    // The RIFF size counts everything after this field: 36 header bytes plus the
                    // data.
                    wav.Write(36 + bytes);
                    wav.Write("WAVEfmt "u8);
                    // Format chunk as 32-bit little-endian words: chunk size 16; PCM format 1 with
                    // 1 channel; 8000 Hz; 16000 bytes per second; block align 2 with 16 bits per
                    // sample.
                    foreach (int field in new[] { 16, 0x10001, 8000, 16000, 0x100002 })
                    {
                        wav.Write(field);
                    }
                    wav.Write("data"u8);
                    wav.Write(bytes);
                    // All-zero samples, so each WAV is silence of an exact length.
                    wav.Write(new byte[bytes]);
                }
                else if (extension == ".mp3" || extension == ".ogg")
                {
                    // MP3 and OGG tracks are copies of tone files kept in a data folder beside the
                    // test assembly.
                    File.Copy(Path.Combine(AppContext.BaseDirectory, "data", "tone" + extension), path);
                }
                else
                {
                    // Anything else, including .flac, is written as plain text.
                    File.WriteAllText(path, "not audio");
                }
            }
            return folder;
        }
    }
}
