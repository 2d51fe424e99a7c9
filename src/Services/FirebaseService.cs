/*
 * Holds a purchase-recording service and a small class with a single Name property.
 */
using Plugin.InAppBilling;
using Evvilio.Clases;
using Evvilio.Models;


namespace Evvilio.Services
{
    public class FireBaseService
    {
        public FireBaseService()
        {
           
        }
        /// <summary>
        /// Returns true for any purchase passed in.
        /// </summary>
        public async Task<bool> AddPurchases(InAppBillingPurchase purchase)
        {
            try
            {
                return true;
            }
            catch { return false; }
        }
       
    }

    public class TestFireBase
    {
        public string Name { get; set; }
    }
}
