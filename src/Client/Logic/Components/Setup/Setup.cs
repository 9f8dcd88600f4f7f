namespace Shared.Client.Logic.Components.Setup;

public class Setup
{
    public void MigrateProfilesCaFingerprints(string previousSha256Fingerprint, string nextSha256Fingerprint)
    {
    }
}
