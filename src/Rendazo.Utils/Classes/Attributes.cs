using System;

namespace Rendazo.Utils.Classes
{
/// <summary>
/// Marks a symbol that is used implicitly (by reflection or by a host program).
/// </summary>
[AttributeUsage(AttributeTargets.All)]
public sealed class UsedImplicitlyAttribute : Attribute
{
}

/// <summary>
/// Marks a value that must never be null.
/// </summary>
[AttributeUsage(AttributeTargets.All)]
public sealed class NotNullAttribute : Attribute
{
}
}
