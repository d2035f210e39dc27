namespace GalroLin
{
    /// <summary>The kinds of place a seabird perches on a ship.</summary>
    internal enum PerchKind
    {
        Near,
        Deck,
        Low,
        Mast,
        Bow,
        Yard,
        Platform
    }
}
