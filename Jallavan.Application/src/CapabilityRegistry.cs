/*
 * Builds an immutable, ordered catalogue of platform capabilities from supplied or built-in
 * definitions, rejects inconsistent metadata, and fingerprints the result. The constructor sorts,
 * then validates, then hashes, so an invalid set throws before any Version or Hash exists. Because
 * hashing follows sorting, the hash reflects sorted order rather than input order.
 */
using System.Security.Cryptography;
using System.Text;
using Jallavan.Domain;
namespace Jallavan.Application
{
public sealed record PlatformCapability(string Key,CapabilityCategory Category,int Order,CapabilityAccessModel AccessModel,CapabilityScope Scope,bool DefaultEnabled,IReadOnlyList<string> Dependencies,string StartupWorkflow="NONE");
/// <summary>
/// Passing null uses Initial(); Version stays the fixed constant whatever definitions are supplied.
/// </summary>
public sealed class CodeDefinedCapabilityRegistry:ICapabilityRegistry{public const string RegistryVersion="JALLAVAN_CAPABILITIES_V1";public CodeDefinedCapabilityRegistry(IEnumerable<PlatformCapability>? definitions=null){var input=definitions??Initial();
All=input.OrderBy(x=>x.Category).ThenBy(x=>x.Order).ThenBy(x=>x.Key,StringComparer.Ordinal).ToArray();
Validate(All);
// Each capability becomes one pipe-separated line, lines are joined with newlines, hashed with
// SHA-256 and rendered as uppercase hex; changing any field, or dependency order within one
// capability, changes the hash.
Version=RegistryVersion;Hash=Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join("\n",All.Select(x=>$"{x.Key}|{x.Category}|{x.Order}|{x.AccessModel}|{x.Scope}|{x.DefaultEnabled}|{string.Join(',',x.Dependencies)}|{x.StartupWorkflow}")))));}
/// <summary>
/// Key match is ordinal and case-sensitive; returns null when absent, and SingleOrDefault never
/// meets duplicates because Validate rejects them.
/// </summary>
public string Version{get;}public string Hash{get;}public IReadOnlyList<PlatformCapability> All{get;}public PlatformCapability? Find(string key)=>All.SingleOrDefault(x=>x.Key==key);
/// <summary>
/// Orders leave gaps per category (0–7, 100–180, 200–270); LABEL_PRINT is included but depends on
/// the paid LABEL_MODULE.
/// </summary>
public static IReadOnlyList<PlatformCapability> Initial()=>[Core("CORE_AUDIT_INTEGRITY",0),Core("PAYMENT_CORE",1),Core("POS_SALES_CORE",2),Core("PRODUCT_CORE",3),Core("RECEIPT_CORE",4),Core("RECEIPT_PRINTING",5),Core("TERMINAL_IDENTITY",6),Core("LOT_INTEGRITY_CORE",7),
Included("SHIFT_MANAGEMENT",100,"SHIFT_REQUIRED_FUTURE"),Included("CASH_MANAGEMENT_ADVANCED",110,deps:["SHIFT_MANAGEMENT"]),Included("MANAGER_APPROVAL_ADVANCED",120),Included("CUSTOMER_DISPLAY",130),Included("PURCHASE_ORDERS",140),Included("DEVICE_CONFIGURATION",150),Included("RECEIPT_REPRINT",160),Included("CASH_DRAWER_TEST",170),Included("LABEL_PRINT",180,deps:["LABEL_MODULE"]),
Paid("LABEL_MODULE",200),Paid("WEBSHOP_INTEGRATION",210),Paid("LOCAL_AGENT",220),Paid("DOCUMENT_RECOGNITION",230),Paid("LOYALTY",240),Paid("SMART_REORDER",250),Paid("EXPIRY_MANAGEMENT",260),Paid("MULTI_STORE_ADVANCED",270,scope:CapabilityScope.TENANT_ONLY)];
static PlatformCapability Core(string k,int o)=>new(k,CapabilityCategory.CORE,o,CapabilityAccessModel.REQUIRED_CORE,CapabilityScope.TENANT_ONLY,true,Array.Empty<string>());
static PlatformCapability Included(string k,int o,string startup="NONE",params string[] deps)=>new(k,CapabilityCategory.INCLUDED_OPTIONAL,o,CapabilityAccessModel.INCLUDED_OPTIONAL,CapabilityScope.TENANT_AND_STORE,false,deps,startup);
static PlatformCapability Paid(string k,int o,CapabilityScope scope=CapabilityScope.TENANT_AND_STORE)=>new(k,CapabilityCategory.PAID_LICENSED,o,CapabilityAccessModel.ENTITLEMENT_REQUIRED,scope,false,Array.Empty<string>());
/// <summary>
/// Checks run as duplicate keys, per-capability metadata and known dependencies, then cycles; the
/// first failure throws InvalidOperationException.
/// </summary>
public static void Validate(IReadOnlyList<PlatformCapability> all){if(all.Select(x=>x.Key).Distinct(StringComparer.Ordinal).Count()!=all.Count)throw new InvalidOperationException("Duplicate capability key.");
var map=all.ToDictionary(x=>x.Key,StringComparer.Ordinal);
foreach(var c in all){CapabilityKeyRules.Required(c.Key);if(!Enum.IsDefined(c.Category)||!Enum.IsDefined(c.AccessModel)||!Enum.IsDefined(c.Scope))throw new InvalidOperationException("Invalid capability metadata.");
if(c.AccessModel==CapabilityAccessModel.REQUIRED_CORE&&!c.DefaultEnabled)throw new InvalidOperationException("Required Core must default enabled.");
if(c.AccessModel!=CapabilityAccessModel.REQUIRED_CORE&&c.DefaultEnabled)throw new InvalidOperationException("Optional capabilities must default disabled.");
foreach(var d in c.Dependencies)if(!map.ContainsKey(d))throw new InvalidOperationException("Unknown dependency "+d+".");}
// Depth-first search where 1 marks a key on the current path and 2 a finished key; map[k] cannot
// miss since unknown dependencies already threw. A→B→A fails when B revisits A, while LABEL_PRINT
// finishes LABEL_MODULE, then itself.
var state=new Dictionary<string,int>();bool Visit(string k){if(state.GetValueOrDefault(k)==1)return false;if(state.GetValueOrDefault(k)==2)return true;state[k]=1;foreach(var d in map[k].Dependencies)if(!Visit(d))return false;state[k]=2;return true;}
foreach(var k in map.Keys)if(!Visit(k))throw new InvalidOperationException("Capability dependency cycle.");}}}
