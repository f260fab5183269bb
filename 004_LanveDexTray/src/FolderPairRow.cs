/*
 * Mutable grid row for one folder pair; new rows start enabled, remote "/Backups/".
 */
namespace LanveDex.Tray;

public sealed class FolderPairRow
{
    public bool Enabled { get; set; } = true;
    public string Local { get; set; } = "";
    public string Remote { get; set; } = "/Backups/";
}
