/*
 * Checks MarshalHelper.ParseDeviceList against a GList built by hand in unmanaged memory. The list
 * holds a full device, a node with no data, and a device with no text, and its end links back to
 * the start.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using Garrovio.Spice.Interop;
using Xunit;

namespace Garrovio.Tests
{
    public class MarshalHelperTests
    {
        /// <summary>
        /// Copies the struct into newly allocated HGlobal memory, which the caller frees.
        /// </summary>
        private static IntPtr Allocate<T>(T value) where T : struct
        {
            var pointer = Marshal.AllocHGlobal(Marshal.SizeOf<T>());
            Marshal.StructureToPtr(value, pointer, false);
            return pointer;
        }

        [Fact]
        public void ParseDeviceListSkipsEmptyNodesFillsMissingTextAndStopsOnALoop()
        {
            var id = MarshalHelper.StringToNativeUtf8("1-2");
            var description = MarshalHelper.StringToNativeUtf8("SanDisk Cruzer");
            var full = Allocate(new SpiceUsbredirDeviceInfoNative { Id = id, VendorId = 0x0781, ProductId = 0x5567, Description = description, IsConnected = 1 });
            // Id and Description stay null and IsConnected is 0, so the parser must fill in an
            // empty id and "Unknown Device".
            var bare = Allocate(new SpiceUsbredirDeviceInfoNative { VendorId = 0x04f9, ProductId = 0x0042 });
            // third is written before it has a successor, then overwritten in place to close the
            // loop.
            var third = Allocate(new GListNative { Data = bare });
            var second = Allocate(new GListNative { Next = third });
            var first = Allocate(new GListNative { Data = full, Next = second });
            // The last node points back at the first.
            Marshal.StructureToPtr(new GListNative { Data = bare, Next = first }, third, false);

            // The walk yields full, skips second's null Data, yields bare from third, then reaches
            // first again. Two results prove it stops there.
            var devices = MarshalHelper.ParseDeviceList(first);

            Assert.Equal(
                new[] { ("1-2", (ushort)0x0781, (ushort)0x5567, "SanDisk Cruzer", true), ("", (ushort)0x04f9, (ushort)0x0042, "Unknown Device", false) },
                devices.Select(d => (d.Id, d.VendorId, d.ProductId, d.Description, d.IsConnected)));
            foreach (var pointer in new[] { id, description, full, bare, first, second, third })
                Marshal.FreeHGlobal(pointer);
        }
    }
}
