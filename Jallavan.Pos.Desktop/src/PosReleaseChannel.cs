/*
 * Declares the two release channels an install can follow, Live and Tester.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using Jallavan.Application;
using Jallavan.Infrastructure;

namespace Jallavan.Pos.Desktop;

public enum PosReleaseChannel { Live, Tester }
