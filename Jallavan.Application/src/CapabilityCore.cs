/*
 * Holds the fixed capability vocabulary: the reasons a feature is or is not in effect, the
 * capability keys and the cash operation capability names, all as upper-case strings. The string
 * values, not the constant names, are the keys, so editing a value changes the key while renaming
 * a constant does not.
 */
using Jallavan.Domain;
using System.Text.Json;
namespace Jallavan.Application;

public enum EffectiveFeatureReason { ENABLED, ENABLED_REQUIRED_CORE, DISABLED_BY_TENANT, DISABLED_BY_STORE, NOT_ENTITLED, ENTITLEMENT_SUSPENDED, ENTITLEMENT_ENDED, ENTITLEMENT_EXPIRED, NOT_YET_EFFECTIVE, DEPENDENCY_DISABLED, UNSUPPORTED_BY_PLATFORM_VERSION }
public static class CapabilityKeys
{
 public const string PosSalesCore="POS_SALES_CORE",ProductCore="PRODUCT_CORE",PaymentCore="PAYMENT_CORE",ReceiptCore="RECEIPT_CORE",ReceiptPrinting="RECEIPT_PRINTING",TerminalIdentity="TERMINAL_IDENTITY",CoreAuditIntegrity="CORE_AUDIT_INTEGRITY",LotIntegrityCore="LOT_INTEGRITY_CORE"
 ,ShiftManagement="SHIFT_MANAGEMENT",CashManagementAdvanced="CASH_MANAGEMENT_ADVANCED",ManagerApprovalAdvanced="MANAGER_APPROVAL_ADVANCED",CustomerDisplay="CUSTOMER_DISPLAY",PurchaseOrders="PURCHASE_ORDERS",LabelModule="LABEL_MODULE",WebshopIntegration="WEBSHOP_INTEGRATION",LocalAgent="LOCAL_AGENT",DocumentRecognition="DOCUMENT_RECOGNITION",Loyalty="LOYALTY",SmartReorder="SMART_REORDER",ExpiryManagement="EXPIRY_MANAGEMENT",MultiStoreAdvanced="MULTI_STORE_ADVANCED",DeviceConfiguration="DEVICE_CONFIGURATION",LabelPrint="LABEL_PRINT",ReceiptReprint="RECEIPT_REPRINT",CashDrawerTest="CASH_DRAWER_TEST";
}
public static class CashOperationalCapabilities
{
 /// <summary>
 /// Values do not always echo the names: Open is SHIFT_OPEN and ApproveVariance is
 /// VARIANCE_APPROVE.
 /// </summary>
 public const string Open="SHIFT_OPEN",Count="SHIFT_COUNT",Close="SHIFT_CLOSE",CashIn="CASH_IN",CashOut="CASH_OUT",ApproveVariance="VARIANCE_APPROVE",FinancialView="FINANCIAL_VIEW";
}
