/*
 * Compile-time constants naming this build: a short version label and a longer install-proof
 * string.
 */
namespace PelveNex;
public static class BuildIdentity
{
    public const string VersionLabel = "V0.65";
    public const string InstallProof = "V0.65 - UBUNTU AMD64 MANUAL LETTER + RESOLUTION CALIBRATION - 2026-09-08";
}
