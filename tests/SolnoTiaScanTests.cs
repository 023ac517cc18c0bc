/*
 * Scans run against two simulated buses. One holds three addressed gears, read for GTIN, serial
 * and name. The other holds gear whose short addresses collide. Listing without assigning drops a
 * short address that two gears share, and a scan that assigns addresses leaves every gear with its
 * own.
 */
using System.Collections.Generic;
using System.Linq;
using SolnoTia;
using Xunit;

namespace Tests
{
    // Scanning the bus (ScanDaliBus / ListBusDevices) on the simulated adapter.
    public class SolnoTiaScanTests
    {
        [Fact]
        public void Scan_FindsAddressedGearWithGtinAndSerial()
        {
            var bench = SolnoTiaBench.Load("solnotia-bus.json");

            var devices = bench.ScanDaliBus(false);

            // The gears sit at short addresses 2, 4 and 6 and are listed as 3, 5 and 7, one
            // higher.
            Assert.Equal(new byte[] { 3, 5, 7 }, devices.Select(d => d.shortAddress));
            Assert.Equal(new long[] { 4052899000101, 4052899000202, 4052899000303 }, devices.Select(d => d.gtin));
            // The first and third are DALI-2, the second DALI-1: both serial layouts.
            Assert.Equal(new long[] { 305419896, 2864434397, 4242 }, devices.Select(d => d.serial));
            Assert.Equal("Multifunction LED driver 35 W", devices[0].name);
            Assert.All(devices, d => Assert.True(d.IsConfigurable));
        }

        [Fact]
        public void ListBusDevices_TwoGearOnOneShortAddress_RemovesThatAddress()
        {
            var bench = SolnoTiaBench.Load("solnotia-collision.json");

            var found = bench.Model.ListBusDevices(false);

            // Gears 1 and 2 shared an address, so both lose it; gear 0 keeps address 0, which is
            // listed as 1.
            Assert.Equal(new List<byte> { 1 }, found);
            Assert.Null(bench.Bus.Gear[1].ShortAddress);
            Assert.Null(bench.Bus.Gear[2].ShortAddress);
            Assert.Equal(0, bench.Bus.Gear[0].ShortAddress);
        }

        [Fact]
        public void Scan_AssigningShortAddresses_EndsWithEveryGearAddressed()
        {
            var bench = SolnoTiaBench.Load("solnotia-collision.json");

            var devices = bench.ScanDaliBus(true);

            Assert.Equal(5, devices.Count);
            var addresses = bench.Bus.Gear.Select(g => g.ShortAddress).ToList();
            Assert.DoesNotContain(null, addresses);
            // Five distinct addresses and no null means every gear ended with its own address.
            Assert.Equal(5, addresses.Distinct().Count());
            // The app numbers short addresses from 1; the gear keeps them from 0.
            Assert.Equal(addresses.Select(a => (byte)(a + 1)).OrderBy(a => a), devices.Select(d => d.shortAddress));
            // GTINs are compared sorted, because the device list follows short addresses rather
            // than the order of the gears on the bus.
            Assert.Equal(bench.Bus.Gear.Select(g => g.Gtin).OrderBy(g => g), devices.Select(d => d.gtin).OrderBy(g => g));
            // A device described without groups is listed but not configurable.
            Assert.Single(devices, d => !d.IsConfigurable && d.gtin == 4052899000909);
        }
    }
}
