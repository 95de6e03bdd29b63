/*
 * Holds a screen width and height as a plain value pair.
 */
namespace EZLink.Services
{
    public struct RdpMetadata
    {
        public int ScreenWidth { get; set; }
        public int ScreenHeight { get; set; }
    }
}
