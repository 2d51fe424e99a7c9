// Stands in for Syncfusion.Licensing: SyncfusionLicenseProvider.RegisterLicense.
// The stand-in controls here are not Syncfusion's and need no licence: the key is taken, and no key is validated or accepted.
namespace Syncfusion.Licensing;

public static class SyncfusionLicenseProvider
{
    public static void RegisterLicense(string key)
    {
    }
}
