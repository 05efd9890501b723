/*
 * Checks, prices and buys one durable Store add-on, matched by its in-app offer token against
 * ProductId, and formats promo codes. The public static methods test Available first and then call
 * the nested Core class, which does the Windows.Services.Store work. They log any exception and
 * return null, NotAvailable or Failed instead of throwing. The owned field holds the shared
 * result: CheckAsync and PurchaseAsync update it and MinenixStoreAddOnSource reads it, so ad-free
 * status stays unknown until one of them has run.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Interop;

namespace FamilyPlanner
{
    public static class MinenixStoreAddOn
    {
        public const string ProductId = "remove_ads";
        public const string StoreProductId = "9P1BKMK9T31F";
        public const string StorePageUrl = "https://apps.microsoft.com/detail/9P1BKMK9T31F";

        /// <summary>
        /// Accepts any letter case, with hyphens, en or em dashes and whitespace anywhere, and
        /// keeps only A-Z and 0-9. It returns null on blank input, on any other character, or when
        /// the count is not 25. Example: "abcde fghij-klmno pqrst uvwxy" becomes
        /// "ABCDE-FGHIJ-KLMNO-PQRST-UVWXY".
        /// </summary>
        public static string PromoCode(string input)
        {
            if (string.IsNullOrWhiteSpace(input)) return null;
            var sb = new StringBuilder();
            foreach (char c in input.ToUpperInvariant())
            {
                if (c == '-' || c == ' ' || c == '\t' || c == '\r' || c == '\n' || c == '–' || c == '—') continue;
                if ((c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9')) sb.Append(c);
                else return null;
            }
            if (sb.Length != 25) return null;
            string code = sb.ToString();
            return code.Substring(0, 5) + "-" + code.Substring(5, 5) + "-" + code.Substring(10, 5)
                   + "-" + code.Substring(15, 5) + "-" + code.Substring(20, 5);
        }

        public static string RedeemUrl(string promoCode)
        {
            // A null code becomes an empty token, and escaping keeps the code a single query
            // value.
            return "https://go.microsoft.com/fwlink/?LinkId=532540&mstoken=" + Uri.EscapeDataString(promoCode ?? "");
        }

        /// <summary>
        /// Starts null. CheckAsync overwrites it only with a non-null answer, so a failed check
        /// keeps the last known value, and PurchaseAsync can only set it to true.
        /// </summary>
        static bool? owned;
        public static bool? Owned { get { return owned; } }
        public static bool Available { get { return MinenixDistribution.IsRealStorePackage; } }

        public static async Task<bool?> CheckAsync()
        {
            // Outside a real Store package this returns null, meaning unknown, before any Store
            // call is made.
            if (!Available) return null;
            try
            {
                bool? licensed = await Core.OwnsAsync();
                if (licensed.HasValue) owned = licensed;
                return licensed;
            }
            catch (Exception ex)
            {
                ErrorLog.Write("Store add-on license", ex);
                return null;
            }
        }

        public static async Task<MinenixStoreOffer> OfferAsync()
        {
            if (!Available) return null;
            try { return await Core.OfferAsync(); }
            catch (Exception ex)
            {
                ErrorLog.Write("Store add-on offer", ex);
                return null;
            }
        }

        public static async Task<MinenixStorePurchaseOutcome> PurchaseAsync(System.Windows.Window owner)
        {
            if (!Available) return MinenixStorePurchaseOutcome.NotAvailable;
            try
            {
                // Without an owner window the handle stays zero, and the purchase context is left
                // unbound.
                IntPtr handle = owner == null ? IntPtr.Zero : new WindowInteropHelper(owner).Handle;
                MinenixStorePurchaseOutcome outcome = await Core.PurchaseAsync(handle);
                // Cancelled and Failed leave the cached state unchanged.
                if (outcome == MinenixStorePurchaseOutcome.Purchased || outcome == MinenixStorePurchaseOutcome.AlreadyOwned)
                    owned = true;
                return outcome;
            }
            catch (Exception ex)
            {
                ErrorLog.Write("Store add-on purchase", ex);
                return MinenixStorePurchaseOutcome.Failed;
            }
        }

        static class Core
        {
            /// <summary>
            /// Created on the first query and reused for license and offer lookups.
            /// </summary>
            static Windows.Services.Store.StoreContext queryContext;
            static Windows.Services.Store.StoreContext QueryContext()
            {
                if (queryContext == null) queryContext = Windows.Services.Store.StoreContext.GetDefault();
                return queryContext;
            }

            /// <summary>
            /// A fresh context is built for every purchase, so binding it to the owner window never
            /// alters the shared query context.
            /// </summary>
            static Windows.Services.Store.StoreContext PurchaseContext(IntPtr owner)
            {
                Windows.Services.Store.StoreContext context = Windows.Services.Store.StoreContext.GetDefault();
                if (owner != IntPtr.Zero)
                    WinRT.Interop.InitializeWithWindow.Initialize(context, owner);
                return context;
            }

            internal static async Task<bool?> OwnsAsync()
            {
                Windows.Services.Store.StoreAppLicense license = await QueryContext().GetAppLicenseAsync();
                if (license == null) return null;
                foreach (var pair in license.AddOnLicenses)
                {
                    var item = pair.Value;
                    // Only an active license whose offer token matches ProductId, ignoring case,
                    // counts. An empty collection or no match yields false, and a null license
                    // yields null.
                    if (item != null && item.IsActive && string.Equals(item.InAppOfferToken, ProductId, StringComparison.OrdinalIgnoreCase))
                        return true;
                }
                return false;
            }

            internal static async Task<MinenixStoreOffer> OfferAsync()
            {
                Windows.Services.Store.StoreProductQueryResult result = await QueryContext().GetAssociatedStoreProductsAsync(new[] { "Durable" });
                if (result == null) return null;
                if (result.ExtendedError != null)
                {
                    ErrorLog.Write("Store add-on lookup", result.ExtendedError);
                    return null;
                }
                Windows.Services.Store.StoreProduct product = Pick(result);
                // OnSale is false when no durable add-on matches ProductId, and Price is then
                // null. Price is also null when the matched product has no price.
                return new MinenixStoreOffer
                {
                    OnSale = product != null,
                    Price = product == null || product.Price == null ? null : product.Price.FormattedPrice
                };
            }

            internal static async Task<MinenixStorePurchaseOutcome> PurchaseAsync(IntPtr owner)
            {
                Windows.Services.Store.StoreContext context = PurchaseContext(owner);
                Windows.Services.Store.StoreProduct product = await FindAsync(context);
                if (product == null) return MinenixStorePurchaseOutcome.Failed;
                // An add-on already in the user's collection returns AlreadyOwned without opening
                // the purchase dialog.
                if (product.IsInUserCollection) return MinenixStorePurchaseOutcome.AlreadyOwned;

                Windows.Services.Store.StorePurchaseResult result = await context.RequestPurchaseAsync(product.StoreId);
                if (result == null) return MinenixStorePurchaseOutcome.Failed;
                switch (result.Status)
                {
                    case Windows.Services.Store.StorePurchaseStatus.Succeeded:
                        return MinenixStorePurchaseOutcome.Purchased;
                    case Windows.Services.Store.StorePurchaseStatus.AlreadyPurchased:
                        return MinenixStorePurchaseOutcome.AlreadyOwned;
                    case Windows.Services.Store.StorePurchaseStatus.NotPurchased:
                        return MinenixStorePurchaseOutcome.Cancelled;
                    // Covers the remaining statuses, such as network or server errors; the error
                    // is logged only when one is attached.
                    default:
                        if (result.ExtendedError != null)
                            ErrorLog.Write("Store add-on purchase status " + result.Status.ToString(), result.ExtendedError);
                        return MinenixStorePurchaseOutcome.Failed;
                }
            }

            /// <summary>
            /// Same lookup as OfferAsync, but on the caller's context, so the purchase request uses
            /// the context that found the product.
            /// </summary>
            static async Task<Windows.Services.Store.StoreProduct> FindAsync(Windows.Services.Store.StoreContext context)
            {
                Windows.Services.Store.StoreProductQueryResult result = await context.GetAssociatedStoreProductsAsync(new[] { "Durable" });
                if (result == null) return null;
                if (result.ExtendedError != null)
                {
                    ErrorLog.Write("Store add-on lookup", result.ExtendedError);
                    return null;
                }
                return Pick(result);
            }

            static Windows.Services.Store.StoreProduct Pick(Windows.Services.Store.StoreProductQueryResult result)
            {
                if (result.Products == null) return null;
                // Returns the first match in the dictionary's enumeration order, or null when
                // Products is null or nothing matches.
                foreach (var pair in result.Products)
                {
                    Windows.Services.Store.StoreProduct item = pair.Value;
                    if (item != null && string.Equals(item.InAppOfferToken, ProductId, StringComparison.OrdinalIgnoreCase))
                        return item;
                }
                return null;
            }
        }
    }

    public sealed class MinenixStoreAddOnSource : IMinenixEntitlementSource
    {
        /// <summary>
        /// Outside a real Store package this reports false, a definite no. Otherwise it returns the
        /// cached Owned, which is null until CheckAsync or PurchaseAsync has produced a value; it
        /// never queries the Store itself.
        /// </summary>
        public bool? ReadAdFree()
        {
            if (!MinenixStoreAddOn.Available) return false;
            return MinenixStoreAddOn.Owned;
        }
    }

    /// <summary>
    /// Result of OfferAsync. A null offer means the lookup did not run or failed, which differs
    /// from OnSale being false.
    /// </summary>
    public sealed class MinenixStoreOffer
    {
        public bool OnSale;
        public string Price;
    }

    /// <summary>
    /// NotAvailable comes only from outside a real Store package. Failed covers exceptions, a
    /// missing product, a null result and unmapped statuses.
    /// </summary>
    public enum MinenixStorePurchaseOutcome
    {
        NotAvailable,
        Purchased,
        AlreadyOwned,
        Cancelled,
        Failed
    }
}
