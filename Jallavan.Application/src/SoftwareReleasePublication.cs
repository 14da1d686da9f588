/*
 * Immutable records carrying software release data: a per-artifact descriptor, a release paired
 * with its artifact list, and a single-artifact release view that repeats release fields alongside
 * one file's details.
 */
using System.Net.Mail;
using System.Security.Cryptography;
using Jallavan.Domain;

namespace Jallavan.Application;
public sealed record SoftwareArtifactDescriptor(Guid ArtifactId, SoftwareArtifactRole Role, string FileName, string ContentType, long Bytes, string Sha256, string SigningStatus, string SignatureThumbprint);
/// <summary>
/// Value equality on this record compares the Artifacts list by reference, not by its elements.
/// </summary>
public sealed record SoftwareReleasePublication(SoftwareReleaseMetadata Release, IReadOnlyList<SoftwareArtifactDescriptor> Artifacts);
/// <summary>
/// Callers that omit the last three arguments get the UPDATE_PAYLOAD role with a null ArtifactId
/// and StorageKey, since these positional parameters carry defaults.
/// </summary>
public sealed record PosSoftwareRelease(Guid ReleaseId, string Product, string Version, SoftwareChannel Channel, string Architecture, string FileName, long Bytes, string Sha256, string ArtifactUrl, string SigningStatus, string SignatureThumbprint, string Notes, int MinimumLocalSchema, int MaximumLocalSchema, string MinimumVersion, string ApiVersion, string ProtocolVersion, DateTimeOffset PublishedAtUtc, SoftwareArtifactRole ArtifactRole = SoftwareArtifactRole.UPDATE_PAYLOAD, Guid? ArtifactId = null, string? StorageKey = null);
