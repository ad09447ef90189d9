/*
 * Defines an exception that carries a TranscriptionErrorType and builds its message from a fixed
 * phrase for that type, with optional details appended.
 */
using System;
using System.Net.WebSockets;
using System.Text.Json;
using System.Runtime.CompilerServices;
using System.Xml.Serialization;
using Microsoft.Win32;
using NAudio.Utils;
using NAudio;
using NAudio.Wave.SampleProviders;
using NAudio.Wave;

namespace Rallavik.Windows.Services;

/// <summary>
/// Exception thrown when transcription service fails
/// </summary>
public class TranscriptionException : Exception
{
    public TranscriptionErrorType ErrorType { get; }

    /// <summary>
    /// GetMessage runs inside the base-constructor call, so it must stay static and cannot read
    /// ErrorType or any other instance state.
    /// </summary>
    public TranscriptionException(TranscriptionErrorType errorType, string? details = null)
        : base(GetMessage(errorType, details))
    {
        ErrorType = errorType;
    }

    private static string GetMessage(TranscriptionErrorType errorType, string? details)
    {
        // Any value not listed here, such as an out-of-range cast, falls to "Unknown error".
        var baseMessage = errorType switch
        {
            TranscriptionErrorType.InvalidUrl => "Invalid WebSocket URL",
            TranscriptionErrorType.ConnectionTimeout => "Connection timed out",
            TranscriptionErrorType.NotConnected => "Not connected to server",
            TranscriptionErrorType.NotAuthenticated => "Not authenticated",
            TranscriptionErrorType.ConnectionFailed => "Connection failed",
            _ => "Unknown error"
        };

        // Null or empty details leave the phrase alone; ConnectionFailed with details "refused"
        // yields "Connection failed: refused".
        return string.IsNullOrEmpty(details) ? baseMessage : $"{baseMessage}: {details}";
    }
}
