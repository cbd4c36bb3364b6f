/*
 * Carries the email and device id of a new registration.
 */
using System;

namespace MyE911.Models
{
    public class RegistrationRequestTo
    {
        public string Email { get; set; }
        public Guid DeviceId { get; set; }
    }
}
