namespace Jallavan.Application.Interfaces
{
    /// <summary>
    /// The Donplus SOAP service that DonplusClient stands for; it declares no operations yet.
    /// </summary>
    public interface IDonplusService
    {
    }
}
