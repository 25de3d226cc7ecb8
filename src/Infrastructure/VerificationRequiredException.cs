/*
 * An exception that carries a VerificationInfo with its message, so handlers can read the details
 * from Verification.
 */
using System;
using GalteTia.Desktop.App.Models;

namespace GalteTia.Desktop.App.Infrastructure;

public sealed class VerificationRequiredException : Exception
{
    public VerificationRequiredException(string message, VerificationInfo verification)
        : base(message)
    {
        Verification = verification;
    }

    public VerificationInfo Verification { get; }
}
