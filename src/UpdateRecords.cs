/*
 * Update records: a payload with its signature, and a release's version, URL, SHA-256 hash, size
 * and channel.
 */
using System.Net.Http;
using System.Runtime.Versioning;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;

namespace TorveLio;

sealed record UpdateEnvelope(string Payload, string Signature);
sealed record UpdateRelease(string Version, string Url, string Sha256, long Bytes, string Channel);
