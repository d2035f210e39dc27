using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using StandIn;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GalroLin.Tests
{
    /// <summary>
    /// One game, as the example starts it: the stand-in world, then GalroLin and Dangerous Waters loaded
    /// through the chainloader, with the log, the notes and the sounds kept for the test to read.
    /// </summary>
    public sealed class Game : IDisposable
    {
        /// <summary>
        /// Filled by the log sink, the notification event and the clip event below; the tests read
        /// them after play.
        /// </summary>
        public readonly List<string> Log = new List<string>();
        public readonly List<string> Notes = new List<string>();
        public readonly List<string> Sounds = new List<string>();
        private readonly Action<string> _log;
        private readonly Action<string> _note;
        private readonly Action<AudioSource, AudioClip> _sound;

        public Game()
        {
            // The patches of the game before this one.
            new Harmony("GalroLin.Tests").UnpatchAll();
            // As a new run of the game: nothing logged yet of the decks the pets have mapped, and no shipyard left yet.
            ((IDictionary)typeof(DeckWalker).GetField("Logged", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).Clear();
            DeckWalker.YardClosedAt = -1000f;
            World.Build();
            // Kept in fields so Dispose takes off these same handlers; a second lambda would not
            // be equal to the first and would leave this one hooked.
            _log = Log.Add;
            _note = Notes.Add;
            _sound = (source, clip) => Sounds.Add(clip.name);
            BepInEx.Logging.Logger.Sinks.Add(_log);
            NotificationUi.Shown += _note;
            EngineHost.ClipStarted += _sound;
            // Loaded only after the sink and handlers are in, so the lines the plugins write as
            // they load reach Log.
            Chainloader.LoadPlugins(Path.Combine(AppContext.BaseDirectory, "GalroLin.dll"),
                                    Path.Combine(AppContext.BaseDirectory, "DangerousWaters.dll"));
        }

        public GalroLinPlugin Plugin => GalroLinPlugin.Instance;

        /// <summary>Plays the player's lines, one verb a line, and gives what they print.</summary>
        public string Do(params string[] lines)
        {
            // Select is lazy; string.Join runs it once, in order, so each line is played once and
            // in the order given.
            return string.Join("\n", lines.Select(Player.Do));
        }

        /// <summary>Plays on until the log says that, for up to a minute: a ship's decks are read in slices of real time.</summary>
        public void WaitFor(string words)
        {
            // 120 steps of half a second: at most a minute of play, stopping as soon as the words
            // show.
            for (int i = 0; i < 120 && !Logged(words); i++)
            {
                Player.Do("wait 0.5");
            }
            Assert.True(Logged(words), words);
        }

        public bool Noted(string words) => Notes.Any(n => n.Contains(words));
        public bool Logged(string words) => Log.Any(l => l.Contains(words));

        /// <summary>
        /// The sink list and the events are static and outlive this game; without this the next
        /// test's game would also fill these lists.
        /// </summary>
        public void Dispose()
        {
            BepInEx.Logging.Logger.Sinks.Remove(_log);
            NotificationUi.Shown -= _note;
            EngineHost.ClipStarted -= _sound;
        }
    }
}
