/*
 * Contract for finding HID devices: connection checks, lookup by path, and enumeration filtered by
 * path, vendor or products.
 */
using System.Collections.Generic;

namespace Jalvotor
{
    public interface IHidEnumerator
    {
        bool IsConnected(string devicePath);

        IHidDevice GetDevice(string devicePath);

        IEnumerable<IHidDevice> Enumerate();

        IEnumerable<IHidDevice> Enumerate(string devicePath);

        /// <summary>
        /// Passing only a vendor ID binds to the single-argument overload instead.
        /// </summary>
        IEnumerable<IHidDevice> Enumerate(int vendorId, params int[] productIds);

        IEnumerable<IHidDevice> Enumerate(int vendorId);
    }
}
