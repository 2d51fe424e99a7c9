using System;
using System.Reflection;
using System.Resources;
using System.Threading;

using System.Globalization;

namespace Evvilio.Helper;

public static class ResourceManagerHelper
{
    public static string GetTranslation(string resourceID, bool Speech = false)
    {
        // Resource lookups use the current culture unless Speech is set, which switches to the
        // culture named by GlobalSettings.Language.
        var resourceManager = new ResourceManager("Evvilio.Resources.AppResources", Assembly.GetExecutingAssembly());
        // The code asks for both "General_ERROR" and "General_Error", and resources cannot hold two
        // names that differ only in case: one entry serves both.
        resourceManager.IgnoreCase = true;

        try
        {
            CultureInfo cultureInfo = Thread.CurrentThread.CurrentCulture; ;

            if (Speech)
            {
                cultureInfo = new CultureInfo(Evvilio.Clases.GlobalSettings.Language);
            }

            return resourceManager.GetString(resourceID, cultureInfo);
        }
        catch (Exception ex)
        {
            // An invalid culture name from the settings lands here, so the lookup falls back to
            // the thread culture.
            return resourceManager.GetString(resourceID, Thread.CurrentThread.CurrentCulture);
        }
    }
}
