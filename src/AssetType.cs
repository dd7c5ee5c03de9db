/*
 * Lists five asset kinds: generic, folder, bank, device and URL.
 */
namespace WinLibrarian
{
    public enum AssetType { Generic, Folder, Bank, Device, Url }
}
