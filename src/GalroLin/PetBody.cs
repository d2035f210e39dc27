namespace GalroLin
{
    /// <summary>
    /// What a pet's body is like to the deck map: the steps she walks, the steps she hops, and the
    /// capsule of her body over a floor point (from Lo to Hi up, of radius R).
    /// </summary>
    internal class PetBody
    {
        internal static readonly PetBody Dog = new PetBody { Climb = 0.32f, Hop = 0.32f, Lo = 0.3f, Hi = 0.46f, R = 0.11f };
        // The cat hops open-deck steps: her Hop is above her Climb.
        internal static readonly PetBody Cat = new PetBody { Climb = 0.22f, Hop = 0.7f, Lo = 0.12f, Hi = 0.26f, R = 0.05f };

        /// <summary>Highest step she walks as plain floor.</summary>
        internal float Climb;
        /// <summary>Highest step she hops.</summary>
        internal float Hop;
        internal float Lo;
        internal float Hi;
        internal float R;
    }
}
