/*
 * Carries the manifest fields that Parse has checked and signature-verified.
 */
namespace CydaRo
{
    internal sealed class Manifest
    {
        public string Version;
        public string Setup;
        public string Sha512;
        public long Size;
    }
}
