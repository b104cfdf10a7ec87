/*
 * Exception for an int that is no value of the given enum type.
 */
using System;

namespace Rendazo.Utils.Classes
{
public class InvalidEnumValueException : Exception
{
    public InvalidEnumValueException(string name, int value, Type enumType)
        : base($"{name}: {value} is no value of {enumType.Name}.")
    {
    }
}
}
