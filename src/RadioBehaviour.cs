/*
 * Plays numbered audio files from a folder as a positional radio, with the powered flag and
 * current track index stored in the object's networked ZDO so peers can follow the same state.
 * Awake sets up a 3D AudioSource, finds the LED material and registers two RPCs. Start finds the
 * track files and, on non-dedicated peers, decodes them before applying the stored state. Interact
 * sends a toggle RPC, and Update polls the ZDO every quarter second, reapplying any change and
 * requesting the next track when one ends. Only the owning peer acts on either RPC, writing the
 * ZDO that other peers then read on their next poll.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;

namespace PlaceableRadio
{
    public sealed class RadioBehaviour : MonoBehaviour, Hoverable, Interactable
    {
        private const string RpcToggle = "PlaceableRadio_Toggle";
        private const string RpcAdvance = "PlaceableRadio_Advance";
        /// <summary>
        /// Keys are stable string hashes, so every peer reads and writes the same ZDO slots.
        /// </summary>
        private static readonly int PoweredKey = "PlaceableRadio_Powered".GetStableHashCode();
        private static readonly int TrackIndexKey = "PlaceableRadio_TrackIndex".GetStableHashCode();

        private ZNetView _networkView;
        private AudioSource _audioSource;
        private Material _indicatorMaterial;
        private readonly List<string> _trackPaths = new List<string>();
        private readonly List<AudioClip> _tracks = new List<AudioClip>();
        private bool _lastPowered;
        /// <summary>
        /// Starts at -1 so the first applied index, even 0, counts as a track change and assigns a
        /// clip.
        /// </summary>
        private int _lastTrackIndex = -1;
        /// <summary>
        /// Forces the first Update poll to apply state even when it matches the default field
        /// values.
        /// </summary>
        private bool _stateKnown;
        private bool _tracksLoaded;
        /// <summary>
        /// Set when an advance request is sent and cleared by ApplyNetworkState, so a stopped clip
        /// triggers only one request.
        /// </summary>
        private bool _awaitingAdvance;
        private float _nextStateCheck;

        private void Awake()
        {
            _networkView = GetComponent<ZNetView>();
            _audioSource = gameObject.AddComponent<AudioSource>();
            _audioSource.playOnAwake = false;
            _audioSource.loop = false;
            _audioSource.spatialBlend = 1f;
            _audioSource.rolloffMode = AudioRolloffMode.Linear;
            _audioSource.minDistance = 2f;
            // Both values are read again on every poll in Update, so config changes reach radios
            // that already exist.
            _audioSource.maxDistance = RadioPlugin.AudibleDistance.Value;
            _audioSource.volume = RadioPlugin.Volume.Value;
            _audioSource.dopplerLevel = 0f;

            // Only the first matching material across all renderers is kept: the inner break
            // leaves one renderer's list, and the check below leaves the outer loop.
            Transform visual = transform.Find("Visual");
            if (visual != null)
            {
                foreach (Renderer renderer in visual.GetComponentsInChildren<Renderer>(true))
                {
                    foreach (Material material in renderer.materials)
                    {
                        if (material != null && material.name.StartsWith("PlaceableRadio_Indicator", StringComparison.Ordinal))
                        {
                            _indicatorMaterial = material;
                            break;
                        }
                    }
                    if (_indicatorMaterial != null)
                    {
                        break;
                    }
                }
            }

            if (_networkView != null)
            {
                _networkView.Register(RpcToggle, ToggleRpc);
                _networkView.Register<int>(RpcAdvance, AdvanceRpc);
            }
        }

        private IEnumerator Start()
        {
            DiscoverTracks();
            if (_trackPaths.Count == 0)
            {
                RadioPlugin.ModLogger.LogWarning("No radio tracks found. Add track01.mp3, track02.mp3 and subsequent files to: " + GetTrackDirectory());
                yield break;
            }

            // A dedicated server still fills _trackPaths, which the RPC handlers use to wrap the
            // index, but it decodes no audio.
            if (ZNet.instance != null && ZNet.instance.IsDedicated())
            {
                yield break;
            }

            // Clips load one at a time in sorted order, so each _tracks index matches its
            // _trackPaths index; the first failure stops loading and leaves _tracksLoaded false,
            // so this peer stays silent.
            foreach (string trackPath in _trackPaths)
            {
                AudioType audioType = GetAudioType(trackPath);
                // Uri.AbsoluteUri turns the local path into a file URI the web request can open.
                using (UnityWebRequest request = UnityWebRequestMultimedia.GetAudioClip(new Uri(trackPath).AbsoluteUri, audioType))
                {
                    yield return request.SendWebRequest();
                    if (request.result != UnityWebRequest.Result.Success)
                    {
                        RadioPlugin.ModLogger.LogError("Could not load radio track " + trackPath + ": " + request.error);
                        yield break;
                    }

                    AudioClip clip = DownloadHandlerAudioClip.GetContent(request);
                    clip.name = Path.GetFileNameWithoutExtension(trackPath);
                    _tracks.Add(clip);
                }
            }

            _tracksLoaded = true;
            // State is applied here because earlier calls to ApplyNetworkState skipped the audio
            // while clips were still loading.
            ApplyNetworkState(ReadPoweredState(), ReadTrackIndex());
        }

        private void Update()
        {
            if (Time.time < _nextStateCheck)
            {
                return;
            }
            // Limits ZDO polling and config reads to once every 0.25 seconds.
            _nextStateCheck = Time.time + 0.25f;

            _audioSource.maxDistance = RadioPlugin.AudibleDistance.Value;
            _audioSource.volume = RadioPlugin.Volume.Value;

            bool powered = ReadPoweredState();
            int trackIndex = ReadTrackIndex();
            if (!_stateKnown || powered != _lastPowered || trackIndex != _lastTrackIndex)
            {
                ApplyNetworkState(powered, trackIndex);
            }

            // A single track loops and never needs advancing; with two or more, a powered,
            // non-playing clip means the track finished. Sending the finished index lets the owner
            // ignore duplicate reports.
            if (powered && _tracksLoaded && _tracks.Count > 1 && _audioSource.clip != null && !_audioSource.isPlaying && !_awaitingAdvance)
            {
                _awaitingAdvance = true;
                _networkView.InvokeRPC(RpcAdvance, _lastTrackIndex);
            }
        }

        private void OnDestroy()
        {
            // Clips decoded at runtime, and the LED's material copy that renderer.materials made,
            // are not freed with the radio, so an unloaded radio releases them itself.
            foreach (AudioClip clip in _tracks)
            {
                Destroy(clip);
            }
            if (_indicatorMaterial != null)
            {
                Destroy(_indicatorMaterial);
            }
        }

        public string GetHoverName()
        {
            return "Radio";
        }

        public float GetHoverOffset()
        {
            return 0.8f;
        }

        public string GetHoverText()
        {
            string action = ReadPoweredState() ? "Turn off" : "Turn on";
            return Localization.instance.Localize("Radio\n[<color=yellow><b>$KEY_Use</b></color>] " + action);
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // A held key returns false, so holding use does not toggle the radio over and over.
            if (hold || _networkView == null || !_networkView.IsValid())
            {
                return false;
            }
            _networkView.InvokeRPC(RpcToggle);
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            return false;
        }

        private void ToggleRpc(long sender)
        {
            if (_networkView == null || !_networkView.IsValid() || !_networkView.IsOwner())
            {
                return;
            }

            bool powered = !ReadPoweredState();
            _networkView.GetZDO().Set(PoweredKey, powered);
            if (powered && ReadTrackIndex() >= _trackPaths.Count)
            {
                _networkView.GetZDO().Set(TrackIndexKey, 0);
            }
            // The owner applies the new state at once instead of waiting for its own next poll.
            ApplyNetworkState(powered, ReadTrackIndex());
        }

        private void AdvanceRpc(long sender, int completedTrackIndex)
        {
            if (_networkView == null || !_networkView.IsValid() || !_networkView.IsOwner() || !ReadPoweredState() || _trackPaths.Count < 2)
            {
                return;
            }

            // If two listeners both report the end of track 2, the first report moves the index to
            // 3 and the second no longer matches, so no track is skipped.
            int current = ReadTrackIndex();
            if (current != completedTrackIndex)
            {
                return;
            }

            // With 3 tracks and current 2, (2 + 1) % 3 = 0 wraps back to the first track.
            int next = (current + 1) % _trackPaths.Count;
            _networkView.GetZDO().Set(TrackIndexKey, next);
            ApplyNetworkState(true, next);
        }

        private bool ReadPoweredState()
        {
            return _networkView != null && _networkView.IsValid() && _networkView.GetZDO().GetBool(PoweredKey);
        }

        private int ReadTrackIndex()
        {
            if (_networkView == null || !_networkView.IsValid() || _trackPaths.Count == 0)
            {
                return 0;
            }

            // A stored value out of range, such as 7 with 3 tracks or any negative value, reads as
            // 0.
            int index = _networkView.GetZDO().GetInt(TrackIndexKey, 0);
            return index >= 0 && index < _trackPaths.Count ? index : 0;
        }

        private void ApplyNetworkState(bool powered, int trackIndex)
        {
            // Computed before _lastTrackIndex is overwritten, because that field is the comparison
            // base.
            bool trackChanged = trackIndex != _lastTrackIndex;
            _lastPowered = powered;
            _lastTrackIndex = trackIndex;
            _stateKnown = true;
            _awaitingAdvance = false;

            if (_indicatorMaterial != null)
            {
                // Bright orange when on, dim red when off; emission is set only when the shader
                // has that property, and is black when off.
                Color color = powered ? new Color(1f, 0.18f, 0.04f) : new Color(0.25f, 0.03f, 0.02f);
                _indicatorMaterial.color = color;
                if (_indicatorMaterial.HasProperty("_EmissionColor"))
                {
                    _indicatorMaterial.SetColor("_EmissionColor", powered ? color * 1.5f : Color.black);
                }
            }

            // The LED still updates above even while clips are unloaded or the index has no loaded
            // clip.
            if (!_tracksLoaded || trackIndex < 0 || trackIndex >= _tracks.Count)
            {
                return;
            }

            // The clip is replaced only when the index changes or none is set; a lone track loops
            // because no advance request is sent for it.
            if (trackChanged || _audioSource.clip == null)
            {
                _audioSource.Stop();
                _audioSource.clip = _tracks[trackIndex];
                _audioSource.loop = _tracks.Count == 1;
            }

            // Play after Stop starts the clip from its beginning, so turning the radio back on
            // restarts the current track.
            if (powered && !_audioSource.isPlaying)
            {
                _audioSource.Play();
            }
            else if (!powered && _audioSource.isPlaying)
            {
                _audioSource.Stop();
            }
        }

        private void DiscoverTracks()
        {
            _trackPaths.Clear();
            string directory = GetTrackDirectory();
            if (!Directory.Exists(directory))
            {
                return;
            }

            foreach (string file in Directory.GetFiles(directory))
            {
                int trackNumber;
                if (TryGetTrackNumber(file, out trackNumber))
                {
                    _trackPaths.Add(file);
                }
            }

            // Sorts by parsed number, so track2 comes before track10. Equal numbers, as in
            // track1.mp3 and track01.ogg, fall back to case-insensitive path order.
            _trackPaths.Sort(delegate(string left, string right)
            {
                int leftNumber;
                int rightNumber;
                TryGetTrackNumber(left, out leftNumber);
                TryGetTrackNumber(right, out rightNumber);
                int compare = leftNumber.CompareTo(rightNumber);
                return compare != 0 ? compare : string.Compare(left, right, StringComparison.OrdinalIgnoreCase);
            });
        }

        private static string GetTrackDirectory()
        {
            string configured = RadioPlugin.TrackDirectory.Value;
            // A relative setting is resolved against the plugin's folder, while a rooted path is
            // used as given.
            return Path.IsPathRooted(configured) ? configured : Path.Combine(RadioPlugin.PluginDirectory, configured);
        }

        private static bool TryGetTrackNumber(string path, out int trackNumber)
        {
            trackNumber = 0;
            string extension = Path.GetExtension(path).ToLowerInvariant();
            if (extension != ".mp3" && extension != ".ogg" && extension != ".wav")
            {
                return false;
            }

            string name = Path.GetFileNameWithoutExtension(path);
            // The prefix is five characters long, so at least one more character must follow it.
            // For example, "Track07" leaves "07", which parses as 7; "track0" and "track-3" fail
            // the positive check.
            if (!name.StartsWith("track", StringComparison.OrdinalIgnoreCase) || name.Length <= 5)
            {
                return false;
            }

            return int.TryParse(name.Substring(5), out trackNumber) && trackNumber > 0;
        }

        private static AudioType GetAudioType(string path)
        {
            // TryGetTrackNumber admits only these three extensions, so discovered files never
            // reach UNKNOWN.
            switch (Path.GetExtension(path).ToLowerInvariant())
            {
                case ".mp3":
                    return AudioType.MPEG;
                case ".ogg":
                    return AudioType.OGGVORBIS;
                case ".wav":
                    return AudioType.WAV;
                default:
                    return AudioType.UNKNOWN;
            }
        }
    }
}
