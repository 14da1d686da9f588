/*
 * Stores one weekday's opening rule for a store. An open day must have an increasing open-to-close
 * range, and a closed day must have no times. The constructor and Update share Set for this
 * validation, and only Update also calls Touch.
 */
namespace Jallavan.Domain;
public sealed class StoreOpeningHour:Entity
{
    public long Version{get;private set;}=1;

    private StoreOpeningHour(){}
    public StoreOpeningHour(Tenant tenant,Store store,DayOfWeek dayOfWeek,bool isOpen,TimeOnly? openTime,TimeOnly? closeTime)
    {
        // Compares the tenant with the store's tenant before anything is assigned.
        Guard.Scope(tenant.Id,store.TenantId);
        TenantId=tenant.Id;
        StoreId=store.Id;
        DayOfWeek=dayOfWeek;
        Set(isOpen,openTime,closeTime);
    }
    public Guid TenantId{get;private set;}
    public Guid StoreId{get;private set;}
    public DayOfWeek DayOfWeek{get;private set;}
    public bool IsOpen{get;private set;}
    public TimeOnly? OpenTime{get;private set;}
    public TimeOnly? CloseTime{get;private set;}
    public void Update(bool isOpen,TimeOnly? openTime,TimeOnly? closeTime)
    {
        Set(isOpen,openTime,closeTime);
        Touch();
    }
    private void Set(bool isOpen,TimeOnly? openTime,TimeOnly? closeTime)
    {
        // Equal times and ranges that cross midnight, such as 22:00 to 02:00, are rejected because
        // close must be strictly later than open.
        if(isOpen&&(openTime is null||closeTime is null||closeTime<=openTime))
            throw new ArgumentException("Open days require an increasing time range.");
        // A closed day with either time present is rejected.
        if(!isOpen&&(openTime is not null||closeTime is not null))
            throw new ArgumentException("Closed days must not contain opening times.");
        IsOpen=isOpen;
        OpenTime=openTime;
        CloseTime=closeTime;
    }
}
