namespace GalroLin
{
    /// <summary>What she has been told to do. The names go into the save as text and are read back by name.</summary>
    internal enum Command
    {
        Heel,
        Stay,
        Sleep,
        Free
    }
}
