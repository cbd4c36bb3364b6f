/*
 * Makes a random password from 32 cryptographically random bytes, written as 64 lowercase hex
 * characters.
 */
using System;
using System.Security.Cryptography;

namespace MyE911.Utilities;

public class GenerateRandomPassword {

    public static string GeneratePassword() {
        byte[] randomBytes = new byte[32];
        using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) {
            rng.GetBytes(randomBytes);
        }

        return BitConverter.ToString(randomBytes).Replace("-", "").ToLower();
    }
}
