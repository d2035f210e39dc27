using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace GalroLin
{

    /// <summary>
    /// A place a seabird can perch. It holds the parent transform and a *local* position and heading,
    /// so the perch moves with whatever it is attached to.
    /// </summary>
    internal class BirdPerch
    {
        internal PerchKind Kind;
        internal Transform Parent;
        internal Vector3 Local;
        internal Vector3 Fwd;
        internal Vector3 Up;
        internal string Name;

        /// <summary>
        /// A perch is usable only while its parent exists and is active in the hierarchy; Unity's
        /// null check also treats a destroyed parent as null.
        /// </summary>
        internal bool Ok => Parent != null && Parent.gameObject.activeInHierarchy;
        /// <summary>
        /// This is recomputed on every read, so it follows the parent as it moves. Parent must be
        /// non-null, so check Ok first.
        /// </summary>
        internal Vector3 World => Parent.TransformPoint(Local);
        /// <summary>
        /// Fwd must be non-zero and not parallel to Up for a meaningful heading.
        /// </summary>
        internal Quaternion LocalTurn => Quaternion.LookRotation(Fwd, Up);
        /// <summary>
        /// The parent's rotation is applied over the local heading, so the world heading turns with
        /// the parent.
        /// </summary>
        internal Quaternion Turn => Parent.rotation * LocalTurn;

        /// <summary>A near perch or one on the ship's decks.</summary>
        internal bool WithinReach => Kind == PerchKind.Near || Kind == PerchKind.Deck;

        /// <summary>A near, deck or low perch.</summary>
        internal bool Steep => Kind == PerchKind.Near || Kind == PerchKind.Deck || Kind == PerchKind.Low;
    }

    /// <summary>
    /// The facts the director needs about its surroundings, and the actions it can ask of the game.
    /// </summary>
    internal abstract class BirdWorld
    {
        // ---- the geometry the rules read ---------------------------------------------------------------
        internal abstract Transform FlightParent { get; }
        internal abstract Vector3 BoatPos { get; }
        internal abstract Vector3 BoatBow { get; }
        internal abstract Vector3 BoatVelocity { get; }
        internal abstract float HalfBeam { get; }
        internal abstract bool PlayerAboard { get; }
        internal abstract Vector3 PlayerFeet { get; }
        internal abstract float LookDownWithin { get; }
        internal abstract bool LandNear { get; }
        internal abstract bool HiddenLand { get; }
        internal abstract Vector3 LandBearing { get; }
        internal abstract bool Severe { get; }
        internal abstract bool Night { get; }
        internal abstract List<BirdPerch> Perches { get; }

        internal abstract Vector3 HoverSpot { get; }

        internal abstract void PickDeckSpot();

        internal abstract Vector3 DeckSpot { get; }

        /// <summary>The sea's water height under a point.</summary>
        internal abstract float SeaY(Vector3 p);

        // ---- the playback -------------------------------------------------------------------------------
        internal abstract void Play(string sound);
        internal abstract void Splash(Vector3 at);
        internal abstract GameObject FishLook();
        internal abstract void DropFish(Vector3 at);
        internal abstract void Note(string s);

        internal abstract bool StayAwake { get; }

        internal abstract bool Begging { get; }

        internal abstract void Snacked();

        /// <summary>
        /// Unity's Destroy takes effect at the end of the frame, so the object still exists for the
        /// rest of this frame.
        /// </summary>
        internal virtual void Remove(GameObject g) => UnityEngine.Object.Destroy(g);
    }
}
