/*
 * Plays short Android raw-resource sounds, singly or as a queued sequence. FilePlayer wraps one
 * resource, building a new MediaPlayer for each playback and exposing the playback as a Task that
 * finishes on completion, on Stop or when start fails. SequencePlayer awaits its FilePlayers one
 * after another on a pool thread and checks a cancel flag before each one. EmbeddedFilesCollection
 * loads the named sounds, with spoken words chosen through the translator, and cancels its current
 * sequence before starting a new one.
 */
using Android.Content;
using Android.Media;
using Zennorio.Translation;
using Mechanical.MVVM;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Uri = Android.Net.Uri;

namespace F3droid
{
    public static class Sound
    {
        public class FilePlayer : IDisposable
        {
            readonly Context context;
            readonly Uri uri;

            MediaPlayer mediaPlayer;
            int isPlaying; // If == 1, playing, otherwise not

            /// <summary>
            /// Completion source for the current playback. Each new PlayAsync replaces it, and
            /// OnPlaybackStopped completes it.
            /// </summary>
            TaskCompletionSource<object> tcs;

            internal FilePlayer(Context context, Uri uri)
            {
                this.context = context ?? throw new ArgumentNullException(nameof(context));
                this.uri = uri ?? throw new ArgumentNullException(nameof(uri));
            }

            /// <summary>
            /// Builds a fresh player for each playback. Any creation failure leaves the field null,
            /// and PlayAsync then ends the playback at once.
            /// </summary>
            void RecreateMP()
            {
                MediaPlayer newReference = null;
                try
                {
                    newReference = MediaPlayer.Create(context, uri);
                    // Ends the playback state when the resource finishes playing.
                    newReference.Completion += (s, e) => OnPlaybackStopped();
                    // not using OnPrepared
                    
                }
                catch { }
                // Swaps the new player in atomically and releases whatever was there before, so
                // only the latest instance stays referenced.
                var deletedMp = Interlocked.Exchange(ref this.mediaPlayer, newReference);
                ReleaseMP(ref deletedMp);
                
            }

            /// <summary>
            /// Release and Dispose are tried separately so a failure in one does not skip the
            /// other. The ref parameter lets a caller's field be cleared.
            /// </summary>
            void ReleaseMP(ref MediaPlayer mp)
            {
                if (mp is object)
                {
                    try { mp.Release(); } catch { }
                    try { mp.Dispose(); } catch { }
                    mp = null;
                }
            }
            public void Dispose()
            {
                ReleaseMP(ref mediaPlayer);
            }

            public bool IsPlaying
            {
                // CompareExchange with equal values reads the int atomically without changing it.
                get { return Interlocked.CompareExchange(ref isPlaying, 0, 0) == 1 ? true : false; }
            }

            bool SetIsPlaying(bool newValue)
            {
                // Returns the previous state, so a caller can tell whether it was the one that
                // changed it.
                return Interlocked.Exchange(ref isPlaying, newValue ? 1 : 0) == 1 ? true : false;
            }

            public Task PlayAsync()
            {
                // Only the caller that changes isPlaying from 0 to 1 starts a playback. A call
                // made while already playing gets an already completed task, not the running one.
                if (!SetIsPlaying(true))
                {
                    // The task is created before Start, so even a very fast completion finds it.
                    var source = tcs = new TaskCompletionSource<object>();
                    RecreateMP();
                    UI.Invoke(() =>
                    {
                        // A player that could not be created or started ends the playback at once.
                        try { mediaPlayer.Start(); } catch { OnPlaybackStopped(); }
                    });
                    return source.Task;
                }
                return Task.FromResult<object>(null);
            }
            
            void OnPlaybackStopped()
            {
                // Only the call that changes isPlaying from 1 to 0 releases the player. Every call
                // completes the task, and TrySetResult ignores repeats.
                if (SetIsPlaying(false))
                {
                    ReleaseMP(ref mediaPlayer);
                }
                tcs?.TrySetResult(null);
            }

            public void Stop()
            {
                // The player is stopped through UI.Invoke, then the task is completed so an
                // awaiting sequence can move on.
                UI.Invoke(() =>
                {
                    try { mediaPlayer?.Stop(); } catch { }
                });
                OnPlaybackStopped();
            }
        }

        class SequencePlayer
        {
            readonly FilePlayer[] sounds;
            readonly Task player;

            FilePlayer currentSound;
            bool isCancelled;

            readonly object syncLock = new object();

            internal SequencePlayer(FilePlayer[] soundsToPlay)
            {
                if (soundsToPlay != null && soundsToPlay.Length != 0)
                {
                    // Works on a copy, so later changes to the caller's array do not affect the
                    // sequence.
                    sounds = (FilePlayer[])soundsToPlay.Clone();
                    player = Task.Run(PlayAllAsync);
                }
                else
                {
                    // Instead of checking for null or empty, I just made a stub task
                    sounds = new FilePlayer[0];
                    player = Task.FromResult<object>(null);
                }
            }

            async Task PlayAllAsync()
            {
                for (int i = 0; i < sounds.Length; ++i)
                {
                    FilePlayer current;
                    // The flag check and the choice of currentSound share the lock with
                    // CancelPlayback. The await happens outside the lock, so cancelling is not
                    // blocked by a sound that is playing.
                    lock (this.syncLock)
                    {
                        if (isCancelled)
                            break;
                        currentSound = current = sounds[i];
                    }
                    await current.PlayAsync();
                }
            }

            internal void CancelPlayback()
            {
                lock (this.syncLock)
                {
                    // The flag ends the loop at its next check. Stopping the current sound
                    // completes its task, so that check comes without waiting for the sound to
                    // end.
                    isCancelled = true;
                    currentSound?.Stop(); // Stop the currently playing sound (if any)!
                    currentSound = null;
                }
            }
        }

        public class EmbeddedFilesCollection : IDisposable
        {
            readonly Dictionary<string, FilePlayer> sounds;
            readonly FilePlayer dingSound;

            SequencePlayer currentSequence;

            readonly object syncLock = new object();

            EmbeddedFilesCollection(Dictionary<string, FilePlayer> d)
            {
                sounds = d ?? throw new ArgumentNullException(nameof(d));
                // The "ding" entry is looked up once for IsPlayingDing; the dictionary must
                // contain that key or the indexer throws.
                dingSound = sounds["ding"];
            }

            public static EmbeddedFilesCollection Load(Context context, ITranslator translator)
                => new EmbeddedFilesCollection(LoadEmbeddedSounds(context, translator));

            static Dictionary<string, FilePlayer> LoadEmbeddedSounds(Context context, ITranslator translator)
            {
                var result = new Dictionary<string, FilePlayer>();

                void AddSound(string key, string fileName)
                {
                    result.Add(key, new FilePlayer(context, Uri.Parse("android.resource://" + context.PackageName + "/raw/" + fileName)));
                }

                AddSound("ding", "ding");
                AddSound("error", "error");
                AddSound("and", translator.GetText("Sounds", "and"));
                AddSound("d1", translator.GetText("Sounds", "D1"));
                AddSound("d2", translator.GetText("Sounds", "D2"));

                // Number keys use the invariant culture so they match lookups such as
                // BeginPlay("12").
                for (int i = 1; i <= 32; i++)
                    AddSound(i.ToString(CultureInfo.InvariantCulture), translator.GetText("Sounds", "number" + i.ToString(CultureInfo.InvariantCulture)));

                return result;
            }

            public void Dispose()
            {
                lock (this.syncLock)
                {
                    // Stop takes the same lock again, which C# lock allows on the thread that
                    // already holds it.
                    Stop();
                    foreach (var sound in sounds.Values)
                        sound.Dispose();
                    sounds.Clear();
                }
            }

            public void Stop()
            {
                lock (this.syncLock)
                {
                    currentSequence?.CancelPlayback();
                    currentSequence = null;
                }
            }

            public void BeginPlay(params string[] fileNamesWithoutExtension)
            {
                // A null or empty request returns without touching the current sequence.
                if (fileNamesWithoutExtension is null || fileNamesWithoutExtension.Length == 0)
                    return;
                lock (this.syncLock)
                {
                    Stop();
                    // ToArray resolves every name before the SequencePlayer is built, so an
                    // unknown name throws KeyNotFoundException and no new sequence starts. The
                    // previous sequence has already been stopped and currentSequence stays null.
                    currentSequence = new SequencePlayer(
                        fileNamesWithoutExtension.Select(
                            name => sounds.TryGetValue(name, out var soundPlayer) ? soundPlayer :
                                        throw new KeyNotFoundException($"Could not find sound file name \"{name}\"!")
                                                    ).ToArray());
                }
            }

            public void BeginPlayDing()
            {
                BeginPlay("ding");
            }

            public void BeginPlayError()
            {
                BeginPlay("error");
            }

            /// <summary>
            /// Reflects only the shared ding FilePlayer, so it is also true while a sequence plays
            /// "ding".
            /// </summary>
            public bool IsPlayingDing => dingSound.IsPlaying;
        }
    }
}
