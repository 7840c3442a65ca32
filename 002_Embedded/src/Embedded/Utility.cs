namespace Embedded
{
    /// <summary>
    /// Declares no members; sealed, so it cannot serve as a base class.
    /// </summary>
    sealed class Utility
    {

    }
}
