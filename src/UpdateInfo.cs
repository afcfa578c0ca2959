/*
 * Carries the newer version, file name and download URL for update prompts.
 */
namespace BrivoDor.Win7
{
    internal sealed class UpdateInfo
    {
        public string Version { get; set; }
        public string FileName { get; set; }
        public string Url { get; set; }
    }
}
