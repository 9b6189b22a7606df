/*
 * Platform flags: Android 1 and Ios 2 can combine into 3.
 */
using System;

namespace Shared.Meta
{
    [Flags]
    public enum PlatformType
    {
        Unknown = 0,
        Android = 1,
        Ios = 2,
    }
}
