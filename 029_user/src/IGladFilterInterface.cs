/*
 * Declares a filter that is checked and initialized against a GladFilterStack, receives byte
 * ranges through OnData between session start and end calls, and verifies settings. Verification
 * reports failure text through the ref Reason parameter.
 */
using System;
using System.Collections.Generic;

namespace user
{
    public interface IGladFilterInterface : IDisposable
    {
        bool CanAddToFilterStack(GladFilterStack gfi);
        bool Initialize(GladFilterStack gfi);
        bool StartSession();
        bool OnData(byte[] data, long offset, long size);
        bool EndSession();

        String GetFilterName { get; }
        String GetFilterId { get; }

        bool VerifyConfiuration(Dictionary<String, String> Settings, ref string Reason);
    }
}
