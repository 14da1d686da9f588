/*
 * Opens a cash drawer through the given device binding snapshot.
 */
using System.Text.Json;
using Jallavan.Domain;
namespace Jallavan.Application;

public interface ICashDrawerTransport{Task OpenAsync(DeviceBindingSnapshot binding,CancellationToken cancellationToken=default);}
