/*
 * Turns the MatchType enum into display items for option lists, taking each value's text from its
 * Description attribute.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace DalveTro.ViewModels;

public class MatchTypeOptionItem
{
    public string Description { get; set; } = string.Empty;
    public MatchType Value { get; set; }

    /// <summary>
    /// Items compare equal by Value alone, ignoring Description, and the hash code follows the same
    /// rule, so an item rebuilt from the same enum value is found in lists and sets.
    /// </summary>
    public bool Equals(MatchTypeOptionItem? other)
    {
        return other is not null && Value.Equals(other.Value);
    }

    public override bool Equals(object? obj) => Equals(obj as MatchTypeOptionItem);

    public override int GetHashCode() => Value.GetHashCode();
}

public static class MatchTypeEnumHelper
{
    public static string GetDescription(MatchType value)
    {
        var field = value.GetType().GetField(value.ToString());
        var descAttribute = field?.GetCustomAttributes(typeof(DescriptionAttribute), false)
            .Cast<DescriptionAttribute>()
            .FirstOrDefault();

        // Falls back to the value's name when it has no Description attribute, and to ToString's
        // output when no field matches, as for an undefined number.
        return descAttribute?.Description ?? value.ToString();
    }

    public static List<MatchTypeOptionItem> GetValuesWithDescriptions()
    {
        return Enum.GetValues(typeof(MatchType))
            .Cast<MatchType>()
            .Select(e => new MatchTypeOptionItem
            {
                Value = e,
                Description = GetDescription(e)
            })
            .ToList();
    }
}
