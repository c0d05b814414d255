using System;
// Stand-in for Dapper.Contrib, which NuGet does not serve here: only the members the library names.
namespace Dapper.Contrib.Extensions;

/// <summary>
/// Marks a property that is computed in code and is not a column of the table.
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class ComputedAttribute : Attribute
{
}

/// <summary>
/// Named by the library in a <c>using static</c>; none of its members are called.
/// </summary>
public static class SqlMapperExtensions
{
}
