using System;
using System.Linq;

sealed class DeviceInventory {
    private readonly object gate;
    private string[] devices;
    private long expires;
    private Func<string[]> enumerateDevices;

    public DeviceInventory(Func<string[]> enumerate) {
        enumerateDevices = enumerate;
        gate = new object();
        devices = Array.Empty<string>();
    }

    /// <summary>
    /// Zeroing expires makes the next Contains call with a non-negative now enumerate again instead
    /// of using the cleared list.
    /// </summary>
    public void Invalidate() {
        lock (gate) {
            devices = Array.Empty<string>();
            expires = 0;
        }
    }

    public bool Contains(string hash, long now) {
        lock (gate) {
            // Any later call within 1000 units of now reuses the cached list, all under the lock.
            if (now >= expires) {
                devices = enumerateDevices();
                expires = now + 1000;
            }
            // A path matches when its RawReader.Hash result equals hash.
            return devices.Any(path => RawReader.Hash(path) == hash);
        }
    }
}
