/*
 * A remote file offered on the clipboard: the name the paste target creates and its size in bytes.
 */
namespace EZLink.Services.Clipboard.Native
{
    public class VirtualFile
    {
        public string Name { get; set; } = "";
        public long Size { get; set; }
    }
}
