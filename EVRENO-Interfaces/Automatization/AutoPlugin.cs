/*
 * Declares a plugin contract that creates automation jobs, either new from a title or loaded from
 * a byte buffer, each given a callback.
 */
using System;
using EVRENO.Contracts;

namespace VelvoBex.Automatization.Contracts
{
    public interface AutoPlugin : EVRENO.Contracts.BasicPlugin
    {
        Guid getIdentifier();
        string getJobTypeName();

        AutoJob NewAutoJob(string Title, EVRENO_getDelegate callback);

        bool CanHandleBuffer(byte[] buffer);
        AutoJob LoadBuffer(byte[] buffer, EVRENO_getDelegate callback);
    }
    /// <summary>
    /// Without explicit values, XamlWizzard is 0 and FormsWizzard is 1.
    /// </summary>
    public enum AutoWizzType : int
    {
        XamlWizzard,
        FormsWizzard
    }
}
