/*
 * Copies shop details received from the portal into the ShopName, ShopAddress and ShopPhone
 * settings and into the default ShopDetail record, using the repositories held by AppServices.
 */
using System;
using System.Threading.Tasks;
using BillingApp.Repositories;

namespace BillingApp.Services
{
    /// <summary>
    /// Applies shop name / address / phone from the DorreVia portal
    /// onto local AppSettings and ShopDetail.
    /// </summary>
    public static class PortalShopProfileApplier
    {
        public static async Task ApplyAsync(string? shopName, string? shopAddress, string? shopPhone)
        {
            var settings = AppServices.AppSettingsRepository;
            var shopRepo  = AppServices.ShopDetailRepository;

            // A blank name leaves the stored name untouched, but a null address or phone
            // overwrites the stored value with an empty string.
            if (!string.IsNullOrWhiteSpace(shopName))
                await settings.SetValueAsync("ShopName", shopName.Trim());

            var addr   = shopAddress?.Trim() ?? "";
            var phone  = shopPhone?.Trim() ?? "";
            await settings.SetValueAsync("ShopAddress", addr);
            await settings.SetValueAsync("ShopPhone", phone);

            var shop = await shopRepo.GetOrCreateDefaultAsync();
            if (!string.IsNullOrWhiteSpace(shopName)) shop.ShopName = shopName.Trim();
            // The phone goes only to settings; the shop record receives the name and address.
            shop.Address     = addr;
            shop.LastUpdated = DateTime.Now;
            await shopRepo.UpdateAsync(shop);
        }
    }
}
