/*
 * Declares two empty marker attributes that may be placed only on properties and carry no data.
 */
using SQLite;
using System;

namespace SQLite
{
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class PrimaryKeyAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class AutoIncrementAttribute : Attribute
    {
    }
}
