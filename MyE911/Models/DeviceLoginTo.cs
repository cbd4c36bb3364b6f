/*
 * Carries the device id, its secret and the platform details of a device login.
 */
using System;

namespace MyE911.Models
{
    public class DeviceLoginTo
    {
        public Guid DeviceId { get; set; }
        public string Secret { get; set; }
        public PlatformInfoTo PlatformInfoTo { get; set; }
    }
}
