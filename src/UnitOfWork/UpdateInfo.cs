using System.Collections.Generic;

namespace Rendazo.MeinGeld.DatabaseAccess.UnitOfWork
{
/// <summary>
/// Whether a repository must read again, and the keys of the entities deleted since its last read.
/// </summary>
public class UpdateInfo
{
    private readonly List<int> _primaryKeysOfDeletedEntities = new List<int>();

    /// <summary>
    /// Starts true, so a new repository reads before its first use.
    /// </summary>
    public bool UpdateRequired { get; private set; } = true;

    public IEnumerable<int> PrimaryKeysOfDeletedEntities => _primaryKeysOfDeletedEntities;

    /// <summary>
    /// Keys add up across calls until Clear, duplicates included; null only sets the flag.
    /// </summary>
    public void SetUpdateRequired(IEnumerable<int>? keysOfDeletedEntities)
    {
        UpdateRequired = true;
        if (keysOfDeletedEntities != null) {
            _primaryKeysOfDeletedEntities.AddRange(keysOfDeletedEntities);
        }
    }

    public void Clear()
    {
        UpdateRequired = false;
        _primaryKeysOfDeletedEntities.Clear();
    }
}
}
