/*
 * Holds a name, an AshitaLoad state and an argument string together as one immutable value.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Security.Cryptography;
using Serilog;
using SharpCompress;
using Microsoft.Win32;
using System.Buffers;
using System.Buffers.Binary;
using System.Diagnostics.CodeAnalysis;

namespace Provenance.Common.Game.Ashita;

/// <summary>
/// Instances with equal fields compare equal, and deconstruct in the order Name, State, Args.
/// </summary>
public sealed record AshitaScriptLoad(string Name, AshitaLoad State, string Args);
