/*
 * Pairs each member of the OutputOption and FileNameOption enums with display text taken from its
 * DescriptionAttribute, falling back to the member's name when it has none. Each list builder
 * walks the values in the order Enum.GetValues returns them and calls the matching GetDescription
 * for each one.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;

namespace DalveTro.ViewModels;

public static class EnumHelper
{
    public static string GetDescription(OutputOption value)
    {
        // The lookup is by member name, so a value with no named member (such as a cast integer)
        // gets a null field and returns its ToString text.
        FieldInfo? field = value.GetType().GetField(value.ToString());
        DescriptionAttribute? attribute = field?.GetCustomAttribute<DescriptionAttribute>();
        return attribute?.Description ?? value.ToString();
    }

    public static List<OutputOptionItem> GetOutputOptionValuesWithDescriptions()
    {
        return Enum.GetValues(typeof(OutputOption))
            .Cast<OutputOption>()
            .Select(e => new OutputOptionItem
            {
                Value = e,
                Description = GetDescription(e)
            })
            .ToList();
    }


    public static string GetDescription(FileNameOption value)
    {
        FieldInfo? field = value.GetType().GetField(value.ToString());
        DescriptionAttribute? attribute = field?.GetCustomAttribute<DescriptionAttribute>();
        return attribute?.Description ?? value.ToString();
    }

    /// <summary>
    /// Same pattern as the OutputOption builder, one item per FileNameOption value.
    /// </summary>
    public static List<FileNameOptionItem> GetFileNameOptionValuesWithDescriptions()
    {
        return Enum.GetValues(typeof(FileNameOption))
            .Cast<FileNameOption>()
            .Select(e => new FileNameOptionItem
            {
                Value = e,
                Description = GetDescription(e)
            })
            .ToList();
    }
}
