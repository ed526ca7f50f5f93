using System;
using System.Net.Http;

namespace PelvoDor.Core;

/// <summary>Identification of an exception for diagnosability: its type
/// name and message, or for a failed HTTP request its message and error
/// kind.</summary>
public static class Log
{
    public static string Describe(Exception error)
    {
        if (error is not HttpRequestException request)
        {
            // For other exceptions only the type name and message are given. Inner exceptions and
            // stack are left out.
            return error.GetType().Name + ": " + error.Message;
        }
        // Invariant formatting keeps the text culture-independent. The error kind renders as its
        // enum name.
        return FormattableString.Invariant($"{request.Message} ({request.HttpRequestError})");
    }
}
