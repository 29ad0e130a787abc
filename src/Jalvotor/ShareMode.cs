/*
 * Combinable sharing flags; Exclusive is zero, meaning neither read nor write sharing.
 */
using System;

namespace Jalvotor
{
    [Flags]
    public enum ShareMode
    {
        Exclusive = 0,
        ShareRead = 1,
        ShareWrite = 2
    }
}
