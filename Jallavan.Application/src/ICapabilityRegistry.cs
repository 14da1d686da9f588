/*
 * Exposes a versioned, hashed capability list with lookup by key.
 */
using Jallavan.Domain;
using System.Text.Json;

namespace Jallavan.Application;

public interface ICapabilityRegistry { string Version{get;} string Hash{get;} IReadOnlyList<PlatformCapability> All{get;} PlatformCapability Find(string key); }
