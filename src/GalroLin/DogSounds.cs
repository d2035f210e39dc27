/*
 * Loads the three pets' sound lists from .wav files in a Sounds folder beside the assembly into a
 * shared name-to-clip dictionary that Clip reads. Each Load method returns a coroutine, and
 * nothing loads until the caller runs it. Files load one at a time, each waiting on its own web
 * request. A name is marked as asked before its file is checked, so a missing or failed file is
 * never tried again and its Clip stays null.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;

namespace GalroLin
{
    /// <summary>
    /// The pets' sounds, read from the Sounds folder beside the DLL. Each file is loaded once; until it
    /// has loaded, its clip is null and the pet says nothing.
    /// </summary>
    internal static class DogSounds
    {
        private static readonly string[] Dog =
        {
            "barking", "puppy_bark", "growl", "puppy_growl", "snarl", "attack", "puppy_snarl", "pant",
            "whine", "howl", "puppy_whine", "puppy_whine2", "puppy_whine3", "puppy_whine4"
        };
        private static readonly string[] Cat =
        {
            "cat_meow1", "cat_meow2", "cat_meow3", "cat_meow4", "cat_meow5", "cat_meow6", "cat_meow7", "cat_meow8",
            "cat_purr", "cat_purr_soft", "cat_play"
        };
        private static readonly string[] Bird =
        {
            "bird_beat1", "bird_beat2", "bird_beat3", "bird_beat4", "bird_beat5", "bird_beat6", "bird_beat7",
            "bird_call", "bird_brown", "bird_alarm"
        };

        private static readonly Dictionary<string, AudioClip> Clips = new Dictionary<string, AudioClip>();
        // Asked for already, loaded or not, so that no file is read twice.
        private static readonly HashSet<string> Asked = new HashSet<string>();

        internal static IEnumerator LoadDog()
        {
            return Load(Dog);
        }

        internal static IEnumerator LoadCat()
        {
            return Load(Cat);
        }

        internal static IEnumerator LoadBird()
        {
            return Load(Bird);
        }

        /// <summary>The clip of that name, or null until it has loaded.</summary>
        internal static AudioClip Clip(string name)
        {
            AudioClip c;
            return name != null && Clips.TryGetValue(name, out c) ? c : null;
        }

        private static IEnumerator Load(string[] names)
        {
            // If the assembly location has no directory part, the folder is just Sounds, relative
            // to the working directory.
            string folder = Path.Combine(Path.GetDirectoryName(typeof(DogSounds).Assembly.Location) ?? "", "Sounds");
            foreach (string name in names)
            {
                // Add returns false for a name already asked, so running the same loader twice
                // reads no file again.
                if (!Asked.Add(name)) continue;
                string path = Path.Combine(folder, name + ".wav");
                if (!File.Exists(path))
                {
                    GalroLinPlugin.Log?.LogWarning("GalroLin: no sound " + path);
                    continue;
                }
                // The path is passed as an absolute file URI. The using block disposes of the
                // request on every path out, including the failure continue.
                using (UnityWebRequest req = UnityWebRequestMultimedia.GetAudioClip(new Uri(path).AbsoluteUri, AudioType.WAV))
                {
                    yield return req.SendWebRequest();
                    if (req.result != UnityWebRequest.Result.Success)
                    {
                        GalroLinPlugin.Log?.LogWarning("GalroLin: sound " + name + " - " + req.error);
                        continue;
                    }
                    AudioClip clip = DownloadHandlerAudioClip.GetContent(req);
                    // The clip is named after its file, so it can be told apart by name where it
                    // plays.
                    clip.name = name;
                    Clips[name] = clip;
                }
            }
        }
    }
}
