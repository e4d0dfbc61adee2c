/*
 * Holds one auto-print rule as plain data: a package id and its hot folder path.
 */
namespace DalveTro.ViewModels;

public class HotFolderAutoPrintRuleSetting
{
    public int PackageId { get; set; }
    public string HotFolderPath { get; set; } = string.Empty;
}
