namespace Rendazo.Utils.Interfaces
{
/// <summary>
/// How a sorted list treats an item that it holds already.
/// </summary>
public enum Duplicates
{
    /// <summary>a duplicate is refused with an exception</summary>
    THROW_EXCEPTION,
    NotAllowed = THROW_EXCEPTION,
    DenyDuplicates = THROW_EXCEPTION,
    NoDuplicates = THROW_EXCEPTION,

    /// <summary>a duplicate is silently not added</summary>
    DoNotAdd
}
}
