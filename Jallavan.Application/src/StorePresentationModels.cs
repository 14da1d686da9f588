
/*
 * Immutable records hold a store's presentation settings and weekly opening hours, either as a
 * read snapshot or as a save command tagged with tenant, operation and actor.
 */
namespace Jallavan.Application;

/// <summary>
/// ExpectedVersion is null unless a caller supplies it.
/// </summary>
public sealed record StoreOpeningHourDraft(DayOfWeek DayOfWeek,bool IsOpen,TimeOnly?OpenTime,TimeOnly?CloseTime,long?ExpectedVersion=null);
public sealed record StorePresentationSnapshot(Guid StoreId,long ConfigurationVersion,string StoreCode,string StoreDisplayName,string Address,string Locale,string Contact,IReadOnlyList<StoreOpeningHourDraft> OpeningHours);
public sealed record SaveStorePresentationCommand(Guid TenantId,Guid StoreId,long ExpectedConfigurationVersion,string StoreCode,string StoreDisplayName,string Address,string Locale,string Contact,IReadOnlyList<StoreOpeningHourDraft> OpeningHours,Guid OperationId,ManagementActor Actor);
