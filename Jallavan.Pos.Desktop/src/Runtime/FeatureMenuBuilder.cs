/*
 * Derives the desktop menu from a feature snapshot and builds canned snapshots for previewing it.
 * Build keeps only the routes in the fixed route table whose capability key is enabled in the
 * snapshot, and sorts them by Order. SimplePreview seeds every registry capability with its
 * default state. AdvancedPreview forces two capabilities on over that, and OperationalTester
 * switches one of them back off, so each preset starts from the one before it.
 */
using Jallavan.Application;
using Jallavan.Domain;

namespace Jallavan.Pos.Desktop.Runtime;

public static class FeatureMenuBuilder
{
    /// <summary>
    /// Each route names the capability that must be enabled for it to appear, and several routes
    /// share a capability: enabling PRODUCT_CORE shows both PRODUCTS and INVENTORY.
    /// </summary>
    private static readonly MenuRouteDefinition[] Implemented =
    [
        new MenuRouteDefinition("DASHBOARD", "VEZÉRLŐPULT", "POS_SALES_CORE", 0),
        new MenuRouteDefinition("SALES", "PÉNZTÁR", "POS_SALES_CORE", 10),
        new MenuRouteDefinition("PRODUCTS", "TERMÉKEK", "PRODUCT_CORE", 20),
        new MenuRouteDefinition("INVENTORY", "KÉSZLET", "PRODUCT_CORE", 30),
        new MenuRouteDefinition("TRANSACTIONS", "ÉRTÉKESÍTÉSEK", "RECEIPT_CORE", 40),
        new MenuRouteDefinition("REPORTS", "JELENTÉSEK", "RECEIPT_CORE", 50),
        new MenuRouteDefinition("PROMOTIONS", "KEDVEZMÉNYEK", "POS_SALES_CORE", 60),
        new MenuRouteDefinition("DEVICES", "ESZKÖZÖK ÉS NYOMTATÓ", "RECEIPT_PRINTING", 70),
        new MenuRouteDefinition("SYNC", "SZINKRONIZÁLÁS", "LOCAL_AGENT", 80),
        new MenuRouteDefinition("SETTINGS", "BEÁLLÍTÁSOK", "TERMINAL_IDENTITY", 90)
    ];

    public static IReadOnlyList<MenuRouteDefinition> Build(EffectiveFeatureSnapshot snapshot)
    {
        // Keys are compared ordinally, so they must match in exact case. A capability with Enabled
        // false adds nothing, and a capability absent from the snapshot hides its routes.
        var enabled = snapshot.Features.Where(x => x.Enabled).Select(x => x.CapabilityKey).ToHashSet(StringComparer.Ordinal);
        return Implemented.Where(x => enabled.Contains(x.CapabilityKey)).OrderBy(x => x.Order).ToArray();
    }

    public static EffectiveFeatureSnapshot SimplePreview()
    {
        var registry = new CodeDefinedCapabilityRegistry(null);
        var features = registry.All.Select(x => new EffectiveFeatureState(
            x.Key,
            x.DefaultEnabled,
            x.DefaultEnabled ? EffectiveFeatureReason.ENABLED : EffectiveFeatureReason.DISABLED_BY_TENANT,
            x.AccessModel,
            x.Scope,
            null,
            null,
            null,
            null,
            x.StartupWorkflow)).ToArray();
        return new EffectiveFeatureSnapshot(Guid.Empty, null, registry.Version, registry.Hash, features, true);
    }

    public static EffectiveFeatureSnapshot AdvancedPreview()
    {
        var snapshot = SimplePreview();
        return snapshot with
        {
            Features = snapshot.Features.Select(x => x.CapabilityKey is "WEBSHOP_INTEGRATION" or "SMART_REORDER"
                ? x with { Enabled = true, Reason = default }
                : x).ToArray()
        };
    }

    public static EffectiveFeatureSnapshot OperationalTester()
    {
        var snapshot = AdvancedPreview();
        return snapshot with
        {
            Features = snapshot.Features.Select(x => x.CapabilityKey == "SMART_REORDER"
                ? x with { Enabled = false, Reason = EffectiveFeatureReason.DISABLED_BY_TENANT }
                : x).ToArray()
        };
    }
}
