/*
 * Bit flags for which auto-print rules changed. All equals 3, both bits set, so scopes combine
 * with | and are tested with HasFlag.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia.VisualTree;
using System;

namespace DalveTro.ViewModels
{
    [Flags]
    public enum AutoPrintRulesChangeScope
    {
        None = 0,
        PackageRules = 1,
        HotFolderRules = 2,
        All = PackageRules | HotFolderRules
    }
}
