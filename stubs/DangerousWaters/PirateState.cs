// Stand-in for Dangerous Waters' pirate states, read by GalroLin as text through PirateShip.State.
namespace DangerousWaters
{
    public enum PirateState
    {
        Approach,
        Pursue,
        Alongside
    }
}
